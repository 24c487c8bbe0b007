using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// The pure comparison between an export's expected points and what its drawing contains.
    /// No AutoCAD objects in or out - the caller supplies the drawn geometry through
    /// <see cref="IExportQaDrawing"/> - so this decides, on its own, whether a point made it into
    /// the drawing, whether it moved, whether its elevation is right, and - failing all that - why.
    /// </summary>
    internal static class ExportQaEngine
    {
        /// <summary>How close, in drawing feet, "the same point".</summary>
        internal const double PlanTolerance = 0.05;

        /// <summary>Elevation agreement, in drawing feet.</summary>
        internal const double ElevationTolerance = 0.001;

        /// <summary>Surface elevation agreement, in drawing feet (±0.01 ft).</summary>
        internal const double SurfaceElevationTolerance = 0.01;

        /// <summary>
        /// How close a drawn vertex must be before we call it "nearby" rather than someone else's
        /// point.
        /// </summary>
        internal const double NearbyDistance = 1.0;

        /// <summary>Tolerance, in drawing feet, for deciding whether a point lies on the feature
        /// line its payload names.</summary>
        internal const double PayloadOnLineTolerance = 1e-6;

        /// <summary>Agreement, in drawing feet, for "the point lies outside the lot set".</summary>
        internal const double OutsideLotSetTolerance = 1e-6;

        /// <summary>Upper bound, in drawing feet, of a break point's payload-line offset that is
        /// still put down to the backend's rounding.</summary>
        internal const double RoundingFingerprint = 0.01;

        /// <summary>
        /// Whether a break point lies off its payload line by more than
        /// <see cref="PayloadOnLineTolerance"/> and at most <see cref="RoundingFingerprint"/>.
        /// </summary>
        internal static bool IsOffItsPayloadLine(QaExpectation expected)
        {
            // The range is open below and closed above: an offset of 0.004 ft qualifies, one of
            // 1e-7 ft or 0.02 ft does not. A null PayloadLineOffset fails the pattern, so it never
            // qualifies.
            return expected.Check == QaCheck.BreakPoint
                && expected.PayloadLineOffset is > PayloadOnLineTolerance and <= RoundingFingerprint;
        }

        /// <summary>
        /// Compares every expected point with the matching evidence, producing one result per
        /// expected point. Feature lines and drawn lines are read once each, however many points
        /// name them.
        /// </summary>
        internal static List<QaResult> Evaluate(IEnumerable<QaExpectation> expectations, IExportQaDrawing drawing)
        {
            // Keys ignore case. A line that is not in the drawing is cached as null, so it is
            // looked up once and every point on it reports Missing.
            Dictionary<string, IReadOnlyList<PlanPoint>> featureLines = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<(QaCheck Check, string Prefix), IReadOnlyList<PlanPoint>> drawn = new();
            IReadOnlyList<QaLabel>? labels = null;
            List<QaResult> results = new();
            List<QaExpectation> expected = expectations.ToList();
            // Curbs from every lot are collected up front, so one lot's zero-elevation curb point
            // can be compared with another lot's point at the same spot.
            List<QaExpectation> expectedCurbs = expected.Where(e => e.Check == QaCheck.Curb).ToList();

            foreach (QaExpectation point in expected)
            {
                switch (point.Check)
                {
                    case QaCheck.LotLinePoint:
                    case QaCheck.BreakPoint:
                        // This arm is the only place lineVertices can be null. MatchVertex is
                        // never handed a null list.
                        if (!featureLines.TryGetValue(point.Source, out IReadOnlyList<PlanPoint>? lineVertices))
                        {
                            featureLines[point.Source] = lineVertices = drawing.FeatureLineVertices(point.Source);
                        }
                        results.Add(BlameBackendWhenOffLine(
                            lineVertices is null
                                ? new QaResult(point, QaStatus.Missing, null, null, null,
                                    $"Feature line {point.Source} is not in the drawing, so none of its points could be checked.")
                                : MatchVertex(point, lineVertices, isFeatureLine: true)));
                        break;

                    case QaCheck.Curb:
                    case QaCheck.Setback:
                    case QaCheck.Swale:
                    case QaCheck.Wall:
                        (QaCheck Check, string Prefix) key = (point.Check, point.DrawnLinePrefix!);
                        if (!drawn.TryGetValue(key, out IReadOnlyList<PlanPoint>? vertices))
                        {
                            // A null list from the drawing becomes an empty list, which
                            // MatchVertex reports as "drew no" for every point with that check and
                            // prefix.
                            drawn[key] = vertices = drawing.DrawnVertices(point.Check, point.DrawnLinePrefix!)
                                ?? new List<PlanPoint>();
                        }
                        QaResult vertexResult = MatchVertex(point, vertices, isFeatureLine: false);
                        results.Add(point.Check == QaCheck.Curb ? BlameBackendForNoElevation(vertexResult, expectedCurbs) : vertexResult);
                        break;

                    case QaCheck.LotLabel:
                        // Labels are read at most once. A null result becomes an empty list, so
                        // every expected label comes out Missing.
                        labels ??= drawing.LotLabels() ?? new List<QaLabel>();
                        results.Add(MatchLabel(point, labels));
                        break;

                    default:
                        IReadOnlyList<PlanPoint>? limitOfGrade = null;
                        // When the handle is already cached, TryGetValue fills limitOfGrade
                        // itself. When there is no handle, limitOfGrade stays null.
                        if (point.LimitOfGradeHandle is not null
                            && !featureLines.TryGetValue(point.LimitOfGradeHandle, out limitOfGrade))
                        {
                            // This shares the feature-line cache with break and lot-line points. A
                            // handle matching a Source, ignoring case, is read only once, and a
                            // null result is cached too.
                            featureLines[point.LimitOfGradeHandle] = limitOfGrade = drawing.FeatureLineVertices(point.LimitOfGradeHandle);
                        }
                        results.Add(MatchSurface(point, drawing, limitOfGrade));
                        break;
                }
            }
            return results;
        }

        /// <summary>
        /// Matches one expected point to a drawn vertex. A vertex missing outright shows up as the
        /// nearest vertex being further than <see cref="NearbyDistance"/> away.
        /// </summary>
        private static QaResult MatchVertex(QaExpectation expected, IReadOnlyList<PlanPoint> vertices, bool isFeatureLine)
        {
            string kind = Kind(expected.Check);
            if (vertices.Count == 0)
            {
                return new QaResult(expected, QaStatus.Missing, null, null, null,
                    $"The export drew no {kind}, so this point has nothing to match.");
            }

            // OrderBy is stable, so among equally near vertices the first in drawing order is
            // chosen.
            PlanPoint nearest = vertices.OrderBy(v => PlanDistance(v, expected.Point)).First();
            double planOffset = PlanDistance(nearest, expected.Point);
            double elevationOffset = nearest.Z - expected.Point.Z;

            // The checks run in order of severity: Missing beyond 1 ft, Moved beyond 0.05 ft, then
            // elevation. Elevation is judged only once the vertex is within plan tolerance.
            if (planOffset > NearbyDistance)
            {
                string missing = isFeatureLine
                    ? MissingOnFeatureLine(expected, nearest, planOffset,
                        DistanceToPolyline(vertices, expected.Point))
                    : $"No {kind} vertex here. The nearest one is {Feet(planOffset)} away at {At(nearest)}.";
                return new QaResult(expected, QaStatus.Missing, nearest, planOffset, elevationOffset, missing);
            }
            if (planOffset > PlanTolerance)
            {
                return new QaResult(expected, QaStatus.Moved, nearest, planOffset, elevationOffset,
                    $"Found {Feet(planOffset)} away at {At(nearest)}; it must be within {Feet(PlanTolerance)} of the payload position.");
            }
            // Elevation is compared only for expectations that ask for it. Otherwise a vertex in
            // place passes whatever its Z.
            if (expected.ChecksElevation && Math.Abs(elevationOffset) > ElevationTolerance)
            {
                return new QaResult(expected, QaStatus.WrongElevation, nearest, planOffset, elevationOffset,
                    $"The vertex is in the right place, but its elevation is {Elevation(nearest.Z)} instead of {Elevation(expected.Point.Z)} " +
                    $"({HigherOrLower(elevationOffset)}). Allowed: ±{Feet(ElevationTolerance)}.");
            }
            return new QaResult(expected, QaStatus.Ok, nearest, planOffset, elevationOffset);
        }

        /// <summary>
        /// Re-attributes a failed break-point result to the backend when the break point lies off
        /// its payload line (see <see cref="IsOffItsPayloadLine"/>).
        /// </summary>
        private static QaResult BlameBackendWhenOffLine(QaResult result)
        {
            QaExpectation expected = result.Expected;
            // Passing results and break points not off their line by a rounding-sized amount keep
            // their status, message and origin.
            if (result.Passed || !IsOffItsPayloadLine(expected))
            {
                return result;
            }
            string because = $"Backend issue: the solver's 3-decimal X/Y rounding leaves this break point {Feet(expected.PayloadLineOffset!.Value)} " +
                $"off lot line {expected.Source}, so the export added no vertex and its {Elevation(expected.Point.Z)} elevation was never applied.";
            // The status is kept and only the explanation and origin change, so a Missing result
            // stays Missing but is put down to the backend.
            return new QaResult(expected, result.Status, result.Actual, result.PlanOffset,
                result.ElevationOffset, because, QaOrigin.Backend);
        }

        /// <summary>
        /// Re-attributes a curb result to the backend when the backend sent the point without an
        /// elevation.
        /// </summary>
        private static QaResult BlameBackendForNoElevation(QaResult result, IReadOnlyList<QaExpectation> curbs)
        {
            QaExpectation expected = result.Expected;
            // A Z within 0.001 ft of zero counts as "no elevation sent". Any other curb result
            // keeps its drawing origin.
            if (Math.Abs(expected.Point.Z) > ElevationTolerance)
            {
                return result; // the backend carried an elevation - the drawing is what got it wrong
            }
            // Only Ok and WrongElevation are recast as NoElevation.
            if (result.Status != QaStatus.Ok && result.Status != QaStatus.WrongElevation)
            {
                return result; // missing or moved is the drawing's to prove, whatever the lot does
            }

            var because = new List<string>
            {
                "The backend sent this curb point without an elevation (Z = 0).",
                $"It comes from the {expected.PayloadLayer ?? "road edge"} layer, which the backend does not give elevations to.",
            };
            // This looks for another lot's curb at the same plan position, within 1e-6 ft, that
            // carries a real elevation. It is quoted as evidence for what the elevation should
            // have been.
            QaExpectation? onTheLot = curbs.FirstOrDefault(c =>
                c.LotId != expected.LotId
                && Math.Abs(c.Point.Z) > ElevationTolerance
                && PlanDistance(c.Point, expected.Point) <= OutsideLotSetTolerance);
            if (onTheLot is not null)
            {
                because.Add($"Lot {onTheLot.LotId} has the same point at {Elevation(onTheLot.Point.Z)}.");
            }
            // Actual is non-null whenever a vertex was matched. Here that is always the case,
            // since Missing and Moved results returned earlier.
            if (result.Actual is { Z: double actual })
            {
                because.Add($"In the drawing this lot's curb is at {Elevation(actual)} here.");
            }
            return new QaResult(expected, QaStatus.NoElevation, result.Actual, result.PlanOffset,
                result.ElevationOffset, string.Join(" ", because), QaOrigin.Backend);
        }

        /// <summary>
        /// Explains a missing feature-line vertex: either the line passes through the point but
        /// has no vertex there, or the line does not pass through the point at all.
        /// </summary>
        private static string MissingOnFeatureLine(QaExpectation expected, PlanPoint nearest, double planOffset, double distanceToLine)
        {
            string line = $"Feature line {expected.Source}";
            // Within PlanTolerance of the line, but beyond NearbyDistance from any vertex, the
            // line runs through the point without a vertex there.
            if (distanceToLine <= PlanTolerance)
            {
                return $"{line} passes through this point ({Feet(distanceToLine)} from it) but has no vertex here, so the " +
                    $"elevation {Elevation(expected.Point.Z)} was never applied. The nearest vertex is {Feet(planOffset)} away at {At(nearest)}.";
            }
            return $"{line} does not pass through this point (it is {Feet(distanceToLine)} away). " +
                $"The nearest vertex is {Feet(planOffset)} away at {At(nearest)}.";
        }

        /// <summary>
        /// Matches one expected label to the drawn label nearest it whose first line agrees, then
        /// checks its full text and its position.
        /// </summary>
        private static QaResult MatchLabel(QaExpectation expected, IReadOnlyList<QaLabel> labels)
        {
            string wanted = NormalizeText(expected.Text);
            string wantedFirstLine = FirstLine(wanted);
            // Candidates are narrowed by first line before distance is considered. A label with
            // the right heading but wrong detail is therefore reported as WrongText, not Missing.
            QaLabel? nearest = labels
                .Where(l => FirstLine(NormalizeText(l.Contents)) == wantedFirstLine)
                .OrderBy(l => PlanDistance(l.Location, expected.Point))
                .FirstOrDefault();
            if (nearest is null)
            {
                return new QaResult(expected, QaStatus.Missing, null, null, null,
                    $"No label reading \"{wantedFirstLine}\" was found.");
            }
            double distance = PlanDistance(nearest.Location, expected.Point);
            string actualText = NormalizeText(nearest.Contents);
            // Text is checked before position, so a label that is both misworded and misplaced
            // reports only WrongText.
            if (actualText != wanted)
            {
                return new QaResult(expected, QaStatus.WrongText, nearest.Location, distance, null,
                    $"The label reads \"{OneLine(actualText)}\" but should read \"{OneLine(wanted)}\".");
            }
            if (distance > PlanTolerance)
            {
                return new QaResult(expected, QaStatus.Moved, nearest.Location, distance, null,
                    $"The label is {Feet(distance)} from where the export places it (allowed {Feet(PlanTolerance)}).");
            }
            return new QaResult(expected, QaStatus.Ok, nearest.Location, distance);
        }

        /// <summary>
        /// Matches one drainage marker against the surface, snapping it onto the surface's edge
        /// when it lies just off it, and explains a mismatch by the limit-of-grading line and the
        /// lot-set boundary where the payload names them.
        /// </summary>
        private static QaResult MatchSurface(QaExpectation expected, IExportQaDrawing drawing,
            IReadOnlyList<PlanPoint>? limitOfGrade)
        {
            // A null OutsideLotSet counts as 0, so such a point is never treated as outside the
            // lot set.
            bool outsideLotSet = expected.OutsideLotSet.GetValueOrDefault() > OutsideLotSetTolerance;
            List<string> because = new();
            bool lineBlamesBackend = false;
            bool lineHasPoint = true;

            if (expected.LimitOfGradeHandle is not null)
            {
                (string cause, bool blamesBackend, bool hasPoint) = LimitOfGradeCause(expected, limitOfGrade);
                because.Add(cause);
                lineBlamesBackend = blamesBackend;
                lineHasPoint = hasPoint;
            }
            // This is true only when a limit-of-grading line is named and that line agrees with
            // the backend. An outside-lot-set gap is then put down to the drawing's surface rather
            // than to the backend's boundary.
            bool surfaceCutShort = expected.LimitOfGradeHandle is not null && !lineBlamesBackend;
            if (outsideLotSet)
            {
                because.Add(!surfaceCutShort
                    ? "The point is " + Feet(expected.OutsideLotSet!.Value) + " outside the lot-set boundary the backend sent, so the surface does not reach it."
                    : "But the lot-set surface is cut " + Feet(expected.OutsideLotSet!.Value) + " short of it, so it does not reach the point.");
            }
            // && binds tighter than ||, so the backend is blamed when the line blames it, or when
            // the point is outside the lot set and the surface was not merely cut short.
            QaOrigin origin = lineBlamesBackend || outsideLotSet && !surfaceCutShort ? QaOrigin.Backend : QaOrigin.Plugin;

            (double X, double Y)? snapped = SurfaceEdgeSnap.Find(
                (x, y) => drawing.SurfaceElevation(x, y).HasValue, expected.Point.X, expected.Point.Y);
            if (snapped is null)
            {
                because.Add("There is no surface within " + Feet(0.25) + " of the point, so no drainage marker was drawn.");
                return new QaResult(expected, QaStatus.Missing, null, null, null,
                    string.Join(" ", because), origin);
            }
            double? surface = drawing.SurfaceElevation(snapped.Value.X, snapped.Value.Y);
            // Snapping only succeeds where SurfaceElevation returned a value. Reading it again at
            // the snapped position relies on the same coordinates giving a value a second time.
            double shown = surface!.Value;
            var markerPosition = new PlanPoint(snapped.Value.X, snapped.Value.Y, shown);
            double planOffset = PlanDistance(markerPosition, expected.Point);
            double elevationOffset = shown - expected.Point.Z;

            // The elevation can agree with the surface and still be reported when the
            // limit-of-grading line blamed the backend. The line's verdict takes precedence over a
            // matching marker.
            if (Math.Abs(elevationOffset) <= SurfaceElevationTolerance)
            {
                if (!lineBlamesBackend)
                {
                    return new QaResult(expected, QaStatus.Ok, markerPosition, planOffset, elevationOffset);
                }
                because.Add("The marker shows " + Elevation(shown) + " there.");
                return new QaResult(expected, lineHasPoint ? QaStatus.WrongElevation : QaStatus.Unverifiable,
                    markerPosition, planOffset, elevationOffset, string.Join(" ", because), origin);
            }
            // A non-zero plan offset means the snap moved the marker onto the surface's edge.
            if (planOffset > 0 && !outsideLotSet)
            {
                because.Add("The point is exactly on the edge of the surface, where Civil 3D cannot read an elevation.");
            }

            string verdict = $"shows {Elevation(shown)} instead of {Elevation(expected.Point.Z)} " +
                $"(allowed difference: {Feet(SurfaceElevationTolerance)}).";
            because.Add(planOffset > 0
                ? "So the marker was moved " + Feet(planOffset) + " onto the surface, where it " + verdict
                : "The surface at the point " + verdict);
            return new QaResult(expected, lineHasPoint ? QaStatus.WrongElevation : QaStatus.Unverifiable,
                markerPosition, planOffset, elevationOffset, string.Join(" ", because), origin);
        }

        /// <summary>
        /// What the limit-of-grading line the payload names says about a drainage point: the
        /// sentence, whether it puts the cause with the backend, and whether the line has a point there.
        /// </summary>
        private static (string Cause, bool BlamesBackend, bool HasPoint) LimitOfGradeCause(
            QaExpectation expected, IReadOnlyList<PlanPoint>? limitOfGrade)
        {
            string line = "limit of grading (line " + expected.LimitOfGradeHandle + ")";
            // This is null both when no line was read and when the line passes further than
            // PlanTolerance from the point.
            double? along = limitOfGrade is not null ? ElevationAlong(limitOfGrade, expected.Point) : null;
            if (along is null)
            {
                return ("The backend placed this drainage point on the " + line +
                    ", but that line does not pass through it in the drawing.", true, false);
            }
            bool agrees = Math.Abs(along.Value - expected.Point.Z) <= SurfaceElevationTolerance;
            string differs = $"The line is at {Elevation(along.Value)} there, but the backend says {Elevation(expected.Point.Z)}.";
            // The line can pass within 0.05 ft of the point yet have no vertex within 0.05 ft of
            // it. That case counts as the point splitting the line rather than being a drawn
            // point.
            if (!limitOfGrade!.Any(v => PlanDistance(v, expected.Point) <= PlanTolerance))
            {
                return ("The backend placed this drainage point on the " + line +
                    " where it splits the line between lots, not at a real low point. The export never changes that line, so the drawing has no point there." +
                    (agrees ? string.Empty : " " + differs), true, false);
            }
            if (!agrees)
            {
                return ($"The {line} has this point at {Elevation(along.Value)}, but the backend says {Elevation(expected.Point.Z)}.", true, true);
            }
            return ($"The {line} has this point at {Elevation(along.Value)}, as the backend says.", false, true);
        }

        /// <summary>
        /// The elevation interpolated on the polyline at its plan position nearest the point, or
        /// null when the polyline passes further than <see cref="PlanTolerance"/> from it.
        /// </summary>
        internal static double? ElevationAlong(IReadOnlyList<PlanPoint> vertices, PlanPoint point)
        {
            double best = double.MaxValue;
            double? elevation = null;
            for (int i = 0; i < vertices.Count; i++)
            {
                PlanPoint a = vertices[i];
                // The last vertex is paired with itself, which makes a zero-length segment. That
                // forces t = 0, so the end vertex is still tested as a candidate.
                PlanPoint b = i + 1 < vertices.Count ? vertices[i + 1] : a;
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double lengthSquared = dx * dx + dy * dy;
                // Segments shorter than 1e-6 ft are treated as points, so the projection never
                // divides by zero or by a near-zero length.
                double t = lengthSquared <= 1e-12
                    ? 0
                    : Math.Max(0, Math.Min(1, ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared));
                double distance = PlanDistance(new PlanPoint(a.X + t * dx, a.Y + t * dy, 0), point);
                // The comparison is strict, so when two segments are equally close, the earlier
                // one supplies the elevation.
                if (distance < best)
                {
                    best = distance;
                    // The elevation is interpolated linearly along the segment. With a.Z = 100,
                    // b.Z = 102 and t = 0.25, it gives 100.5.
                    elevation = a.Z + t * (b.Z - a.Z);
                }
            }
            // A point further than PlanTolerance (0.05 ft) from every segment yields null. An
            // empty list also yields null, because best stays at MaxValue.
            return best <= PlanTolerance ? elevation : null;
        }

        private static string Kind(QaCheck check) => check switch
        {
            QaCheck.Curb => "curb",
            QaCheck.Setback => "setback",
            QaCheck.Swale => "swale",
            QaCheck.Wall => "wall",
            _ => "feature line",
        };

        /// <summary>
        /// Shortest plan distance from a point to a polyline's segments. Falls back to the
        /// distance to its single vertex when the line has one.
        /// </summary>
        internal static double DistanceToPolyline(IReadOnlyList<PlanPoint> vertices, PlanPoint point)
        {
            // A single vertex has no segment, so the loop would return MaxValue. That vertex is
            // measured instead.
            if (vertices.Count == 1)
            {
                return PlanDistance(vertices[0], point);
            }
            double best = double.MaxValue;
            for (int i = 0; i < vertices.Count - 1; i++)
            {
                PlanPoint a = vertices[i];
                PlanPoint b = vertices[i + 1];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double lengthSquared = dx * dx + dy * dy;
                double t = lengthSquared <= 1e-12
                    ? 0
                    : Math.Max(0, Math.Min(1, ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared));
                best = Math.Min(best, PlanDistance(new PlanPoint(a.X + t * dx, a.Y + t * dy, 0), point));
            }
            return best;
        }

        /// <summary>
        /// Values between 0 and 0.01 keep six decimals, so 0.0000042 prints "0.000004 ft" instead
        /// of "0 ft". A value of 0.5 prints "0.5 ft".
        /// </summary>
        internal static string Feet(double value) =>
            value.ToString(value > 0 && value < 0.01 ? "0.######" : "0.###", CultureInfo.InvariantCulture) + " ft";
        internal static string Elevation(double value) => value.ToString("0.000", CultureInfo.InvariantCulture) + " ft";

        /// <summary>
        /// A positive offset means the drawn Z is above the expected Z. For example, 0.0123 gives
        /// "0.012 ft too high".
        /// </summary>
        private static string HigherOrLower(double offset) =>
            Math.Abs(offset).ToString("0.000", CultureInfo.InvariantCulture) + " ft " + (offset > 0 ? "too high" : "too low");

        /// <summary>A point, for "where it is instead".</summary>
        private static string At(PlanPoint point) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, Z {2:0.###})", point.X, point.Y, point.Z);

        /// <summary>
        /// Newlines are shown as " | " so a multi-line label fits on one message line.
        /// </summary>
        private static string OneLine(string text) => text.Replace("\n", " | ");

        private static double PlanDistance(PlanPoint a, PlanPoint b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Label text with MText paragraph breaks and line endings turned into plain
        /// newlines, trimmed.</summary>
        internal static string NormalizeText(string? text)
        {
            // "\r\n" is replaced before a lone "\r", so a Windows line ending becomes one newline
            // rather than two. "\P" is the MText paragraph break.
            return (text ?? string.Empty).Replace("\\P", "\n").Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        }

        private static string FirstLine(string text)
        {
            int b = text.IndexOf('\n');
            // The first line is trimmed separately, since only the whole text was trimmed and "A
            // \nB" must match "A".
            return (b < 0 ? text : text.Substring(0, b)).Trim();
        }
    }
}
