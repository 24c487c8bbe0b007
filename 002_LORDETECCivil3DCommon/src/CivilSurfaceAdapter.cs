/*
 * Builds up a Civil 3D TIN surface from points, breaklines and boundaries, given either as
 * ZonePoint lists or as feature line ids, and rebuilds the surface after most additions.
 * Feature-line breaklines are validated first. Lines with too-short segments are repaired by
 * merging close points, and lines that pinch at a shared vertex are split into pieces; either kind
 * of repair yields point lists that are added directly in place of the entity. Every other failure
 * is logged and recorded in a skip list, which is cleared at the start of each feature-line
 * breakline call. Boundary rings are merged, spur-trimmed and recursively split at pinch points
 * before being added as data-clip or hide boundaries. The surface is reopened for write on every
 * access, so each call must run inside an active transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.Settings;
using DataTable = Autodesk.AutoCAD.DatabaseServices.DataTable;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using Civildb = Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common {
    public class CivilSurfaceAdapter : ISurfaceAdapter {
        /// <summary>
        /// Only the id is stored; the _surface property reopens the object for write on every use,
        /// so no member may run outside a transaction.
        /// </summary>
        private readonly ObjectId _surfaceId;
        private readonly LORDETEC.Civil3D.Common.Commands.ISurfaceLogger _log;
        /// <summary>
        /// Filled by FilterValidSurfaceBreaklines and cleared at the start of each feature-line
        /// breakline pass, so it only ever describes the most recent call.
        /// </summary>
        private readonly List<SurfaceBreaklineSkip> _skippedBreaklines;

        /// <summary>
        /// Number of feature line ids handed to each AddStandardBreaklines call;
        /// GetBreaklineBatchSize can override it from the environment.
        /// </summary>
        private const int DefaultBreaklineBatchSize = 8;
        /// <summary>
        /// One threshold with several jobs: it is the shortest segment allowed, the merge distance
        /// for near-duplicate points, the end gap that makes a loop closed and the match distance
        /// for a shared-vertex pinch.
        /// </summary>
        private const double MinBreaklineLength = 0.0001;
        /// <summary>
        /// Closed breaklines whose plan area (from CalculateClosedArea) is below this are rejected,
        /// both on first validation and after a short-segment repair.
        /// </summary>
        private const double MinClosedBreaklineArea = 250.0;
        /// <summary>
        /// Orientation values and OnSegment box comparisons within this margin count as collinear
        /// or touching.
        /// </summary>
        private const double IntersectionTolerance = 1e-06;
        /// <summary>
        /// The next four values feed HoleBreaklineTolerances, which is used by
        /// AddHoleBreaklinesFromFeatureLines.
        /// </summary>
        private const double HoleSupplementingDistance = 1.0;
        private const double HoleWeedingDistance = 0.5;
        private const double HoleWeedingAngle = 1.0;
        private const double HoleArcMidOrdinate = 0.05;
        /// <summary>
        /// Mid-ordinate passed when hide boundaries are added straight from feature line ids.
        /// </summary>
        private const double HoleBoundaryMidOrdinate = 0.05;
        /// <summary>
        /// Station step, in drawing units, for SampleAlong when a hole boundary is rebuilt from
        /// geometry.
        /// </summary>
        private const double HoleSampleSpacing = 1.0;
        /// <summary>
        /// A hole feature line whose ends lie within this distance is treated as already closed.
        /// </summary>
        private const double HoleClosureTolerance = 0.01;
        /// <summary>
        /// Each pinch split recurses one level deeper, so a ring can be cut into at most 2^6 = 64
        /// pieces; any piece that still crosses itself at this depth is reported instead of being
        /// split.
        /// </summary>
        private const int MaxRingSplitDepth = 6;

        /// <summary>
        /// A null surface leaves the id as ObjectId.Null; the failure then appears on the first use
        /// of _surface, not here.
        /// </summary>
        public CivilSurfaceAdapter(Autodesk.Civil.DatabaseServices.TinSurface surface, LORDETEC.Civil3D.Common.Commands.ISurfaceLogger log = null) {
            _surfaceId = surface?.ObjectId ?? ObjectId.Null;
            _log = log;
            _skippedBreaklines = new List<SurfaceBreaklineSkip>();
        }

        /// <summary>
        /// The object is fetched again for write on every access. If the result is not a
        /// TinSurface, the InvalidOperationException is thrown.
        /// </summary>
        private Autodesk.Civil.DatabaseServices.TinSurface _surface => _surfaceId.GetObject(OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.TinSurface
            ?? throw new InvalidOperationException("Surface is unavailable in the active CAD transaction.");

        /// <summary>
        /// Returns the field's own list, so the next feature-line breakline call clears the same
        /// instance that a caller may still hold.
        /// </summary>
        internal IReadOnlyList<SurfaceBreaklineSkip> SkippedBreaklines => _skippedBreaklines;

        /// <summary>
        /// Moves every breakline operation that comes after a boundary up in front of it, by
        /// adjacent swaps in the surface's operation list, and rebuilds only when something moved.
        /// </summary>
        public void NormalizeBreaklinesBeforeBoundaries() {
            var operations = _surface.Operations;
            if (operations == null || operations.Count == 0) return;

            bool changed = false;
            for (int i = 0; i < operations.Count; i++) {
                // The swaps shift the boundary to i+1, so the outer loop meets it again and pulls
                // the next later breakline up too. For example, [B, L1, L2] becomes [L1, B, L2]
                // and then [L1, L2, B].
                if (operations[i] is SurfaceOperationAddBoundary) {
                    for (int j = i + 1; j < operations.Count; j++) {
                        if (operations[j] is SurfaceOperationAddBreakline) {
                            // Swapping downward from j to i+1 keeps the relative order of every
                            // other operation and leaves the breakline exactly where the boundary
                            // was.
                            for (int k = j; k > i; k--) operations.SwapAt(k - 1, k);
                            changed = true;
                            break;
                        }
                    }
                }
            }

            if (changed) {
                _surface.Rebuild();
                _log?.Info("\nSurface step: operation-order-normalized. Breaklines moved before boundaries.");
            }
        }

        /// <summary>
        /// Each position becomes both a COGO point in the drawing and a surface vertex, followed by
        /// one rebuild. A null or empty input returns before the surface is opened.
        /// </summary>
        public void AddPoints(IEnumerable<ZonePoint> points) {
            var civilPoints = (points ?? Enumerable.Empty<ZonePoint>())
                .Select(p => new Point3d(p.X, p.Y, p.Z))
                .ToArray();
            if (civilPoints.Length == 0) return;

            using (var collection = new Point3dCollection(civilPoints)) {
                _log?.Info($"\nSurface step: vertices-add-start. Count: {civilPoints.Length}, First: {FormatPoint(civilPoints[0])}, Last: {FormatPoint(civilPoints[^1])}.");
                // COGO points are created before the vertices are added, so if this call throws,
                // the surface is left unchanged.
                CivilApplication.ActiveDocument.CogoPoints.Add(collection, "", false, false, true);
                _surface.AddVertices(collection);
                _surface.Rebuild();
                _log?.Info($"\nSurface step: vertices-add-complete. Count: {civilPoints.Length}, First: {FormatPoint(civilPoints[0])}, Last: {FormatPoint(civilPoints[^1])}.");
            }
        }

        /// <summary>
        /// Uses the same conversion as AddPoints but only creates COGO points; the surface is
        /// neither changed nor rebuilt.
        /// </summary>
        public void AddCogoPointsOnly(IEnumerable<ZonePoint> points) {
            var civilPoints = (points ?? Enumerable.Empty<ZonePoint>())
                .Select(p => new Point3d(p.X, p.Y, p.Z))
                .ToArray();
            if (civilPoints.Length == 0) return;

            using (var collection = new Point3dCollection(civilPoints)) {
                _log?.Info($"\nSurface step: cogo-points-only-add. Count: {civilPoints.Length}, First: {FormatPoint(civilPoints[0])}, Last: {FormatPoint(civilPoints[^1])}.");
                CivilApplication.ActiveDocument.CogoPoints.Add(collection, "", false, false, true);
            }
        }

        /// <summary>
        /// Each point list is added as is, with no validation, using the same four tolerance values
        /// as StandardBreaklineTolerances; a single rebuild follows all of them.
        /// </summary>
        public void AddBreaklines(IEnumerable<IEnumerable<ZonePoint>> boundaries) {
            foreach (var b in boundaries) {
                var col = new Point3dCollection(b.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray());
                _surface.BreaklinesDefinition.AddStandardBreaklines(col, 0.1, 5, 5, 0);
            }
            _surface.Rebuild();
        }

        /// <summary>
        /// Adds Civil 3D standard breaklines from existing FeatureLine entities.
        /// Source geometry is never copied, modified, or deleted.
        /// </summary>
        public void AddBreaklinesFromFeatureLines(IEnumerable<FeatureLineHandle> featureLines) => AddBreaklinesFromFeatureLines(featureLines, StandardBreaklineTolerances);
        /// <summary>
        /// Same path as the standard overload, but it passes the tighter hole tolerances
        /// (supplementing 1.0, weeding 0.5 and 1.0, mid-ordinate 0.05).
        /// </summary>
        public void AddHoleBreaklinesFromFeatureLines(IEnumerable<FeatureLineHandle> featureLines) => AddBreaklinesFromFeatureLines(featureLines, HoleBreaklineTolerances);

        /// <summary>
        /// Runs in this order: collect ids, validate or repair them, add the valid ids in batches,
        /// add the repaired point lists, then rebuild once. The finally block switches AutoRebuild
        /// on for every exit except cancellation.
        /// </summary>
        private void AddBreaklinesFromFeatureLines(IEnumerable<FeatureLineHandle> featureLines, BreaklineTolerances tolerances) {
            bool rebuilt = false;
            try {
                // The list is cleared before the empty-input return, so a call with no usable ids
                // still leaves the skip list empty.
                _skippedBreaklines.Clear();
                // Handles whose Tag is not an ObjectId, or is ObjectId.Null, are dropped without
                // being logged or recorded as skipped.
                var ids = (featureLines ?? Enumerable.Empty<FeatureLineHandle>())
                    .Select(h => h.Tag is ObjectId id ? id : ObjectId.Null)
                    .Where(id => !id.IsNull)
                    .ToArray();
                if (ids.Length == 0) return;

                List<List<Point3d>> repairedPointBreaklines;
                ids = FilterValidSurfaceBreaklines(ids, out repairedPointBreaklines);
                // Repaired point lists count as work, so a call where every id needed repair still
                // proceeds to the rebuild.
                if (ids.Length == 0 && repairedPointBreaklines.Count == 0) {
                    _log?.Info("\nSurface step: breaklines-skipped. No valid breaklines remain after validation.");
                    return;
                }

                if (ids.Length > 0) {
                    int batchSize = GetBreaklineBatchSize();
                    // Tracing turns on when debug logging is enabled or the environment variable
                    // is exactly "1". Summaries are built only then, because each one opens its
                    // feature line again.
                    bool breaklineTraceEnabled = DocumentManager.EnableDebugLogging ||
                                                 Environment.GetEnvironmentVariable("CFB_E2E_CAD_EXPORT_TRACE") == "1";
                    // With 20 ids and a batch size of 8, the offsets are 0, 8 and 16, and the
                    // chunks hold 8, 8 and 4 ids.
                    for (int offset = 0; offset < ids.Length; offset += batchSize) {
                        // Cancellation is checked only between batches, so a batch already handed
                        // to Civil 3D always completes first.
                        CadExportCancellationService.ThrowIfRequested("surface-breaklines");
                        var chunk = ids.Skip(offset).Take(batchSize).ToArray();
                        var breaklineSummaries = breaklineTraceEnabled
                            ? string.Join(" | ", chunk.Select(GetBreaklineSummary))
                            : null;
                        if (breaklineTraceEnabled) {
                            _log?.Info($"\nSurface step: breaklines-batch-start. Offset: {offset}, Count: {chunk.Length}, Total: {ids.Length}, BatchSize: {batchSize}, Breaklines: {breaklineSummaries}.");
                        }
                        using (var col = new ObjectIdCollection(chunk)) {
                            _surface.BreaklinesDefinition.AddStandardBreaklines(
                                col,
                                tolerances.Supplementing,
                                tolerances.WeedingDistance,
                                tolerances.WeedingAngle,
                                tolerances.MidOrdinate);
                            if (breaklineTraceEnabled) {
                                _log?.Info($"\nSurface step: breaklines-batch-complete. Offset: {offset}, Count: {chunk.Length}, Total: {ids.Length}, BatchSize: {batchSize}, Breaklines: {breaklineSummaries}.");
                            }
                        }
                    }
                }
                // Repaired lines are added one at a time after all id batches, with the same
                // tolerances, and no cancellation check runs between them.
                foreach (var repairedPoints in repairedPointBreaklines) {
                    _surface.BreaklinesDefinition.AddStandardBreaklines(
                        new Point3dCollection(repairedPoints.ToArray()),
                        tolerances.Supplementing,
                        tolerances.WeedingDistance,
                        tolerances.WeedingAngle,
                        tolerances.MidOrdinate);
                }
                _log?.Info("\nSurface step: breaklines-rebuild-start.");
                _surface.Rebuild();
                _log?.Info("\nSurface step: breaklines-rebuild-complete.");
            } catch (ExportCancelledException) {
                // Setting the flag makes the finally block leave AutoRebuild untouched while the
                // cancellation propagates.
                rebuilt = true;
                throw;
            } finally {
                // Runs on a normal finish, on the early returns and on any exception other than
                // cancellation.
                if (!rebuilt) _surface.AutoRebuild = true;
            }
        }

        /// <summary>
        /// Sorts ids three ways. Ids that pass go into the returned array unchanged, successful
        /// repairs go into repairedPointBreaklines as point lists, and everything else goes into
        /// _skippedBreaklines with a log line. The input order is kept within each group.
        /// </summary>
        private ObjectId[] FilterValidSurfaceBreaklines(ObjectId[] featureLineIds, out List<List<Point3d>> repairedPointBreaklines) {
            var valid = new List<ObjectId>(featureLineIds.Length);
            repairedPointBreaklines = new List<List<Point3d>>();
            foreach (var id in featureLineIds) {
                var reason = GetBreaklineSkipReason(id, out var checkedPoints, out var segA, out var segB);
                if (reason == null) {
                    valid.Add(id);
                    continue;
                }
                // Only a short segment gets the merge repair. If that repair fails, the reason is
                // not "self-intersecting", so the line falls straight through to being skipped.
                if (reason == "short-segment") {
                    _log?.Info($"\nSurface step: breaklines-repair-check. Handle: {FormatObjectId(id)}. Reason was 'short-segment' — attempting repair.");
                    if (TryRepairShortSegment(id, out var repairedPoints)) {
                        _log?.Info($"\nSurface step: breaklines-repaired. Reason: {reason}. Original: {GetBreaklineSummary(id)}. " +
                            $"Using {repairedPoints.Count} cleaned points directly as a breakline instead " +
                            $"(original FeatureLine untouched -- no new entity created).");
                        repairedPointBreaklines.Add(repairedPoints);
                        continue;
                    }
                }
                // Self-intersection at a shared vertex (the line revisits an earlier point):
                // splitting at that vertex yields pieces that are each valid on their own.
                if (reason == "self-intersecting" && segA >= 0 && segB >= 0 &&
                    TryFindSharedVertexSplit(checkedPoints, segA, segB, out _, out _)) {
                    // The split test is run once more before this check; a pinch that exists but
                    // cannot be fully resolved is logged below as a failed split-repair.
                    _log?.Info($"\nSurface step: breaklines-repair-check. Handle: {FormatObjectId(id)}. Reason was 'self-intersecting' (shared-vertex pinch) — attempting split-repair.");
                    if (TryRepairPinchSplit(id, checkedPoints, out var pieces)) {
                        _log?.Info($"\nSurface step: breaklines-repaired. Reason: {reason}. Original: {GetBreaklineSummary(id)}. " +
                            $"Split into {pieces.Count} piece(s), added directly as breaklines instead " +
                            $"(original FeatureLine untouched -- no new entity created).");
                        repairedPointBreaklines.AddRange(pieces);
                        continue;
                    }
                }
                // Reached for every reason with no repair and for every repair that failed. The
                // skip keeps the original reason, not the repair's abort reason.
                _skippedBreaklines.Add(CreateBreaklineSkip(id, reason));
                _log?.Info($"\nSurface step: breaklines-skip. Reason: {reason}. Breakline: {GetBreaklineSummary(id)}.");
                // segA and segB are only non-negative after HasSelfIntersection found a crossing,
                // so this detail is logged only for self-intersection skips.
                if (reason == "self-intersecting" && segA >= 0 && segB >= 0) {
                LogSelfIntersectionDetail(id, checkedPoints, segA, segB, "main-breakline");
                    bool splitFeasible = TryFindSharedVertexSplit(checkedPoints, segA, segB, out _, out _);
                    _log?.Info(splitFeasible
                        ? "\nSurface step: breaklines-self-intersection-note. This is a shared-vertex pinch " +
                          "(the line revisits an earlier point, e.g. two loops touching at one corner) — " +
                          "split-repair was attempted above and failed; needs manual investigation."
                        : "\nSurface step: breaklines-self-intersection-note. This is a genuine interior " +
                          "crossing (edges overlap away from any existing vertex) — the line needs to be " +
                          "redrawn at that location.");
                }
            }
            return valid.ToArray();
        }

        /// <summary>
        /// Splits a self-intersecting breakline's checkedPoints at shared vertices and hands back
        /// each valid piece, leaving the original FeatureLine untouched. Reuses the boundary ring
        /// machinery (PrepareBoundaryRings -> ResolveRingRecursive -> TryFindSharedVertexSplit);
        /// the pieces are added directly by the caller.
        /// </summary>
        private bool TryRepairPinchSplit(ObjectId featureLineId, List<Point3d> checkedPoints, out List<List<Point3d>> pieces) {
            // Succeeds only if every piece resolves. A single leftover diagnostic, such as a piece
            // still crossing at the depth limit, fails the whole line, and the valid pieces are
            // then discarded by the caller.
            pieces = PrepareBoundaryRings(checkedPoints, out var diagnostics);
            if (pieces.Count == 0 || diagnostics.Count > 0) {
                _log?.Info($"\nSurface step: breaklines-repair-abort. Handle: {FormatObjectId(featureLineId)}. " +
                    $"Reason: split-still-unrepairable. ValidPieces: {pieces.Count}, UnrepairablePieces: {diagnostics.Count}.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the points again, merges away near-duplicates, then reruns the length,
        /// self-intersection and closed-area checks of GetBreaklineSkipReason; there is no
        /// finiteness check. On success repairedPoints holds the cleaned list; otherwise it stays
        /// null.
        /// </summary>
        private bool TryRepairShortSegment(ObjectId featureLineId, out List<Point3d> repairedPoints) {
            repairedPoints = null;
            if (featureLineId.GetObject(OpenMode.ForRead) is not FeatureLine featureLine) {
                _log?.Info($"\nSurface step: breaklines-repair-abort. Handle: {FormatObjectId(featureLineId)}. Reason: not-a-feature-line.");
                return false;
            }

            List<Point3d> points;
            using (var live = featureLine.GetPoints(FeatureLinePointType.AllPoints)) {
                if (live == null || live.Count < 2) {
                    _log?.Info($"\nSurface step: breaklines-repair-abort. Handle: {FormatObjectId(featureLineId)}. Reason: fewer-than-two-points.");
                    return false;
                }
                points = CopyPoints(live);
            }

            // Drop every point that lies within MinBreaklineLength (3D distance) of the last
            // kept point; the first point of each close run is the one kept.
            var cleaned = new List<Point3d> { points[0] };
            int shortPointsRemoved = 0;
            for (int i = 1; i < points.Count; i++) {
                // The distance is measured to the last kept point, not to the previous input
                // point. For points at x = 0, 0.00008 and 0.00016, the second is dropped (0.00008
                // from 0) and the third is kept (0.00016 from 0).
                if (cleaned[cleaned.Count - 1].DistanceTo(points[i]) <= MinBreaklineLength) {
                    shortPointsRemoved++;
                    continue;
                }
                cleaned.Add(points[i]);
            }

            _log?.Info($"\nSurface step: breaklines-repair-attempt. Handle: {FormatObjectId(featureLineId)}. " +
                $"Original points: {points.Count}, merged out: {shortPointsRemoved}, remaining: {cleaned.Count}.");

            if (cleaned.Count < 2) {
                _log?.Info($"\nSurface step: breaklines-repair-abort. Handle: {FormatObjectId(featureLineId)}. Reason: fewer-than-two-points-after-merge.");
                return false;
            }

            // A line of exactly coincident points merges down to one point and fails the count
            // check above; this catches lines that keep two or more points but whose total length
            // is still within the threshold.
            double totalLength = 0;
            for (int i = 1; i < cleaned.Count; i++) totalLength += cleaned[i - 1].DistanceTo(cleaned[i]);
            if (totalLength <= MinBreaklineLength) {
                _log?.Info($"\nSurface step: breaklines-repair-abort. Handle: {FormatObjectId(featureLineId)}. Reason: zero-length-after-merge.");
                return false;
            }

            // The merge can remove a spike that caused the crossing, so the test is run on the
            // cleaned list rather than on the original result.
            if (HasSelfIntersection(cleaned, out var segA, out var segB)) {
                LogSelfIntersectionDetail(featureLineId, cleaned, segA, segB, "after-merge");
                _log?.Info($"\nSurface step: breaklines-repair-abort. Handle: {FormatObjectId(featureLineId)}. Reason: still-self-intersecting-after-merge. " +
                    "This feature line has a real self-intersection independent of the short segment — needs manual investigation, not auto-repair.");
                return false;
            }

            if (IsClosedLoop(cleaned) && CalculateClosedArea(cleaned) < MinClosedBreaklineArea) {
                _log?.Info($"\nSurface step: breaklines-repair-abort. Handle: {FormatObjectId(featureLineId)}. Reason: closed-loop-area-too-small-after-merge. " +
                    $"Area: {CalculateClosedArea(cleaned):0.###}.");
                return false;
            }

            repairedPoints = cleaned;
            _log?.Info($"\nSurface step: breaklines-repair-success. Handle: {FormatObjectId(featureLineId)}. Repaired points: {repairedPoints.Count}.");
            return true;
        }

        /// <summary>
        /// The name falls back to "unknown" when the id does not open as a feature line, the name
        /// is blank, or either caught exception is raised.
        /// </summary>
        private static SurfaceBreaklineSkip CreateBreaklineSkip(ObjectId id, string reason) {
            var name = "unknown";
            try {
                if (id.GetObject(OpenMode.ForRead) is FeatureLine featureLine &&
                    !string.IsNullOrWhiteSpace(featureLine.Name)) {
                    name = featureLine.Name;
                }
            } catch (Autodesk.AutoCAD.Runtime.Exception) {
            } catch (InvalidOperationException) {
                // Name lookup is only used for attribution; never let it replace the skip reason.
            }
            return new SurfaceBreaklineSkip(id, FormatObjectId(id), name, reason);
        }

        /// <summary>
        /// Returns null for a usable line or the first failed check as a reason string.
        /// checkedPoints is set once at least two points exist, so the later reasons carry the
        /// copied points; segA and segB are set only for "self-intersecting".
        /// </summary>
        private static string GetBreaklineSkipReason(ObjectId id, out List<Point3d> checkedPoints, out int segA, out int segB) {
            checkedPoints = null;
            segA = -1;
            segB = -1;
            if (id.GetObject(OpenMode.ForRead) is not FeatureLine featureLine) return "not-a-feature-line";

            using (var liveCollection = featureLine.GetPoints(FeatureLinePointType.AllPoints)) {
                if (liveCollection == null || liveCollection.Count < 2) return "fewer-than-two-points";

                var points = CopyPoints(liveCollection);
                checkedPoints = points;
                double length = 0;
                // Finiteness and segment length are checked point by point, so whichever failure
                // comes first along the line is the one reported.
                for (int i = 0; i < points.Count; i++) {
                    var p = points[i];
                    if (!IsFinite(p)) return "non-finite-point";
                    if (i > 0) {
                        var segment = points[i - 1].DistanceTo(p);
                        if (segment <= MinBreaklineLength) return "short-segment";
                        length += segment;
                    }
                }
                if (length <= MinBreaklineLength) return "zero-length";
                // The self-intersection test runs before the closed-area test, so a small loop
                // that also crosses itself is reported as "self-intersecting" and can still go
                // through split-repair.
                if (HasSelfIntersection(points, out segA, out segB)) return "self-intersecting";
                if (IsClosedLoop(points) && CalculateClosedArea(points) < MinClosedBreaklineArea) return "closed-loop-area-too-small";
            }
            return null;
        }

        /// <summary>
        /// Logs the two crossing segments, the smallest of their four endpoint distances and how
        /// far apart they are in segment index. A gap near zero is the case
        /// TryFindSharedVertexSplit can split; ObjectId.Null is passed for boundary rings.
        /// </summary>
        private void LogSelfIntersectionDetail(ObjectId id, IReadOnlyList<Point3d> points, int segA, int segB, string stage) {
            if (segA < 0 || segB < 0) return;
            var a1 = points[segA];
            var a2 = points[segA + 1];
            var b1 = points[segB];
            var b2 = points[segB + 1];
            double minEndpointGap = Math.Min(
                Math.Min(a1.DistanceTo(b1), a1.DistanceTo(b2)),
                Math.Min(a2.DistanceTo(b1), a2.DistanceTo(b2)));
            _log?.Info($"\nSurface step: breaklines-self-intersection-detail. Handle: {FormatObjectId(id)}. Stage: {stage}. " +
                $"Segment[{segA}]: {FormatPoint(a1)} -> {FormatPoint(a2)}. " +
                $"Segment[{segB}]: {FormatPoint(b1)} -> {FormatPoint(b2)}. " +
                $"MinEndpointGap: {minEndpointGap:0.######} ft. " +
                $"IndexGap: {segB - segA} of {points.Count - 1} segments.");
        }

        /// <summary>
        /// Builds a one-line description with handle, name, layer, point count, length, ends, area
        /// if closed and, for 12 points or fewer, every vertex. The three caught exception types
        /// become a summary-error entry instead of propagating.
        /// </summary>
        private static string GetBreaklineSummary(ObjectId id) {
            var handle = FormatObjectId(id);
            try {
                if (id.GetObject(OpenMode.ForRead) is not FeatureLine featureLine) {
                    return $"handle={handle},type=unknown";
                }

                using (var live = featureLine.GetPoints(FeatureLinePointType.AllPoints)) {
                    var points = live == null ? new List<Point3d>() : CopyPoints(live);
                    double length = 0;
                    for (int i = 1; i < points.Count; i++) {
                        length += points[i - 1].DistanceTo(points[i]);
                    }

                    var first = points.Count > 0 ? FormatPoint(points[0]) : "none";
                    var last = points.Count > 0 ? FormatPoint(points[^1]) : "none";
                    var area = IsClosedLoop(points) ? $",area={CalculateClosedArea(points):0.###}" : "";
                    var vertexDetail = points.Count <= 12
                        ? $",vertices=" + string.Join(";", points.Select(FormatPoint))
                        : "";
                    return $"handle={handle},name={featureLine.Name},layer={featureLine.Layer},points={points.Count},length={length:0.###},start={first},end={last}{area}{vertexDetail}";
                }
            } catch (Autodesk.AutoCAD.Runtime.Exception ex) {
                return $"handle={handle},summary-error={ex.GetType().Name}:{ex.Message}";
            } catch (InvalidOperationException ex) {
                return $"handle={handle},summary-error={ex.GetType().Name}:{ex.Message}";
            } catch (ArgumentException ex) {
                return $"handle={handle},summary-error={ex.GetType().Name}:{ex.Message}";
            }
        }

        /// <summary>
        /// Point3d is a value type, so the copied list stays valid after the caller's using block
        /// disposes the collection.
        /// </summary>
        private static List<Point3d> CopyPoints(Point3dCollection points) {
            var copied = new List<Point3d>(points.Count);
            for (int i = 0; i < points.Count; i++) copied.Add(points[i]);
            return copied;
        }

        /// <summary>
        /// Tests every non-adjacent pair of segments in plan (X and Y only) and returns the first
        /// crossing, ordered by segment a and then segment b. Z differences are ignored, so lines
        /// that pass over each other at different heights still count.
        /// </summary>
        private static bool HasSelfIntersection(IReadOnlyList<Point3d> points, out int segmentIndexA, out int segmentIndexB) {
            segmentIndexA = -1;
            segmentIndexB = -1;
            int segmentCount = points.Count - 1;
            // With 3 segments the only non-adjacent pair is 0 and 2, which the closing-pair rule
            // treats as adjacent, so at least 4 segments are needed for any pair to be tested.
            if (segmentCount < 4) return false;

            var minX = new double[segmentCount];
            var maxX = new double[segmentCount];
            var minY = new double[segmentCount];
            var maxY = new double[segmentCount];
            for (int i = 0; i < segmentCount; i++) {
                var a = points[i];
                var b = points[i + 1];
                minX[i] = Math.Min(a.X, b.X);
                maxX[i] = Math.Max(a.X, b.X);
                minY[i] = Math.Min(a.Y, b.Y);
                maxY[i] = Math.Max(a.Y, b.Y);
            }

            // Bounding-box rejection before the exact 2D test. Adjacent segment pairs,
            // including the closing pair, are allowed to touch.
            for (int a = 0; a < segmentCount; a++) {
                for (int b = a + 1; b < segmentCount; b++) {
                    // The first and last segments count as adjacent whether or not the line is
                    // closed, so a crossing between just those two is never reported.
                    if (AreAdjacentSegments(a, b, segmentCount)) continue;
                    // The cheap box test skips pairs whose extents cannot overlap before the
                    // orientation arithmetic runs.
                    if (maxX[a] < minX[b] || maxX[b] < minX[a] || maxY[a] < minY[b] || maxY[b] < minY[a]) continue;
                    if (SegmentsIntersect2d(points[a], points[a + 1], points[b], points[b + 1])) {
                        segmentIndexA = a;
                        segmentIndexB = b;
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool AreAdjacentSegments(int a, int b, int segmentCount) {
            return Math.Abs(a - b) == 1 || (a == 0 && b == segmentCount - 1);
        }

        /// <summary>
        /// Covers the general case, where each segment's ends lie on opposite sides of the other,
        /// and the collinear cases, where an end lies on the other segment. Touching within
        /// tolerance therefore counts as intersecting.
        /// </summary>
        private static bool SegmentsIntersect2d(Point3d a, Point3d b, Point3d c, Point3d d) {
            int o1 = Orientation(a, b, c);
            int o2 = Orientation(a, b, d);
            int o3 = Orientation(c, d, a);
            int o4 = Orientation(c, d, b);

            if (o1 != o2 && o3 != o4) return true;
            if (o1 == 0 && OnSegment(a, c, b)) return true;
            if (o2 == 0 && OnSegment(a, d, b)) return true;
            if (o3 == 0 && OnSegment(c, a, d)) return true;
            if (o4 == 0 && OnSegment(c, b, d)) return true;
            return false;
        }

        /// <summary>
        /// Gives the turn direction from a through b to c. For a = (0,0), b = (1,0) and c = (1,1),
        /// the value is 0·0 − 1·1 = −1, which returns 2, a left turn; a right turn returns 1. The
        /// tolerance is absolute and applies to a product of two lengths.
        /// </summary>
        private static int Orientation(Point3d a, Point3d b, Point3d c) {
            double value = (b.Y - a.Y) * (c.X - b.X) - (b.X - a.X) * (c.Y - b.Y);
            if (Math.Abs(value) <= IntersectionTolerance) return 0;
            return value > 0 ? 1 : 2;
        }

        /// <summary>
        /// Checks only whether b falls inside the box of a and c, widened by the tolerance, so it
        /// means "on the segment" only after Orientation has found the three points collinear.
        /// </summary>
        private static bool OnSegment(Point3d a, Point3d b, Point3d c) {
            return b.X <= Math.Max(a.X, c.X) + IntersectionTolerance &&
                   b.X + IntersectionTolerance >= Math.Min(a.X, c.X) &&
                   b.Y <= Math.Max(a.Y, c.Y) + IntersectionTolerance &&
                   b.Y + IntersectionTolerance >= Math.Min(a.Y, c.Y);
        }

        /// <summary>
        /// Needs more than 3 points (a triangle plus its repeated start) and ends within
        /// MinBreaklineLength in 3D.
        /// </summary>
        private static bool IsClosedLoop(IReadOnlyList<Point3d> points) {
            return points.Count > 3 && points[0].DistanceTo(points[^1]) <= MinBreaklineLength;
        }

        /// <summary>
        /// Shoelace sum over consecutive pairs with no wrap from last to first, which relies on a
        /// closed loop repeating its start. The square (0,0),(10,0),(10,10),(0,10),(0,0) gives
        /// 0+100+100+0 = 200, so the area is 100, below the 250 minimum.
        /// </summary>
        private static double CalculateClosedArea(IReadOnlyList<Point3d> points) {
            double sum = 0;
            for (int i = 0; i < points.Count - 1; i++) {
                sum += points[i].X * points[i + 1].Y - points[i + 1].X * points[i].Y;
            }
            return Math.Abs(sum) / 2.0;
        }

        /// <summary>
        /// Rejects NaN and either infinity on any axis.
        /// </summary>
        private static bool IsFinite(Point3d point) {
            return IsFinite(point.X) && IsFinite(point.Y) && IsFinite(point.Z);
        }

        private static bool IsFinite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static string FormatPoint(Point3d point) {
            return $"({point.X:0.###},{point.Y:0.###},{point.Z:0.###})";
        }

        /// <summary>
        /// A positive integer in the environment variable overrides the default and is capped at
        /// 128, so "500" gives 128. A missing, non-numeric, zero or negative value gives 8.
        /// </summary>
        private static int GetBreaklineBatchSize() {
            var env = Environment.GetEnvironmentVariable("CFB_E2E_CAD_EXPORT_BREAKLINE_BATCH_SIZE");
            if (int.TryParse(env, out var value) && value > 0) return Math.Min(value, 128);
            return DefaultBreaklineBatchSize;
        }

        /// <summary>
        /// Prefers the database handle and falls back to the id's own text if reading the handle
        /// throws.
        /// </summary>
        private static string FormatObjectId(ObjectId id) {
            try {
                return id.Handle.ToString();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) {
                return id.ToString();
            }
            catch (InvalidOperationException) {
                return id.ToString();
            }
        }

        /// <summary>
        /// Rings are added as DataClip boundaries and the surface is rebuilt once after all of
        /// them.
        /// </summary>
        public void AddBoundaries(IEnumerable<IEnumerable<ZonePoint>> boundaries) {
            AddBoundaryRings(boundaries, SurfaceBoundaryType.DataClip, "boundary");
        }

        /// <summary>
        /// Adds rings as hide boundaries (SurfaceBoundaryType.Hide) so no triangles are shown
        /// inside them. Mirrors AddBoundaries but uses the Hide boundary type.
        /// </summary>
        public void AddHoleBoundaries(IEnumerable<IEnumerable<ZonePoint>> boundaries) {
            AddBoundaryRings(boundaries, SurfaceBoundaryType.Hide, "hole-boundary");
        }

        /// <summary>
        /// Adds hide boundaries straight from FeatureLine entity ids through
        /// BoundariesDefinition.AddBoundaries. A rejected line is retried from its sampled
        /// geometry. Rejections are reported rather than thrown.
        /// </summary>
        /// <returns>Ids that still failed, for the caller's per-hole diagnostic.</returns>
        public System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.ObjectId> AddHoleBoundariesFromFeatureLines(System.Collections.Generic.IReadOnlyList<Autodesk.AutoCAD.DatabaseServices.ObjectId> featureLineIds) {
            // Each id is added on its own, so a rejected line does not take the others with it.
            // Rejected lines retry through their sampled geometry without rebuilding, and a single
            // rebuild runs at the end only if at least one hole was added.
            var added = 0;
            var failed = new System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            foreach (var id in featureLineIds ?? new System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.ObjectId>()) {
                try {
                    using var col = new Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection(new[] { id });
                    // Same mid-ordinate distance the hole breaklines use.
                    _surface.BoundariesDefinition.AddBoundaries(col, HoleBoundaryMidOrdinate, SurfaceBoundaryType.Hide, true);
                    added++;
                    _log?.Info($"\nSurface step: feature-line-hole-added. Handle: {id.Handle}.");
                }
                catch (System.Exception exception) when (IsBoundaryRejection(exception)) {
                    _log?.Info($"\nWARNING: feature-line-hole-rejected. Handle: {id.Handle}. Reason: {exception.GetType().Name}: {exception.Message}. " +
                        "Retrying from the FeatureLine's sampled geometry.");
                    if (TryAddHoleFromFeatureLineGeometry(id)) { added++; continue; }
                    failed.Add(id);
                    _log?.Info($"\nERROR: feature-line-hole-add-failed. Handle: {id.Handle}.");
                }
            }
            if (added > 0) _surface.Rebuild();
            return failed;
        }

        /// <summary>
        /// Shared filter that decides which exceptions are treated as a rejected boundary rather
        /// than a failure of the whole call.
        /// </summary>
        private static bool IsBoundaryRejection(System.Exception exception) =>
            exception is Autodesk.AutoCAD.Runtime.Exception || exception is SurfaceException;

        /// <summary>
        /// Reads the hole's geometry, samples it along its length and hands it to the same
        /// vertex-array boundary path AddHoleBoundaries uses, without rebuilding.
        /// </summary>
        private bool TryAddHoleFromFeatureLineGeometry(Autodesk.AutoCAD.DatabaseServices.ObjectId featureLineId) {
            if (featureLineId.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is not Autodesk.Civil.DatabaseServices.FeatureLine featureLine) {
                _log?.Info($"\nSurface step: feature-line-hole-fallback-abort. Handle: {featureLineId.Handle}. Reason: not-a-feature-line.");
                return false;
            }
            List<Point3d> live;
            using (var collection = featureLine.GetPoints(Autodesk.Civil.FeatureLinePointType.AllPoints)) {
                live = CopyPoints(collection);
            }
            // Three points is the fewest that can enclose an area.
            if (live.Count < 3) {
                _log?.Info($"\nSurface step: feature-line-hole-fallback-abort. Handle: {featureLineId.Handle}. Reason: fewer-than-three-points.");
                return false;
            }

            // The ends may not meet; the ring is then closed straight across.
            var endGap = live[0].DistanceTo(live[live.Count - 1]);
            var closed = endGap <= HoleClosureTolerance;
            // The closure flag only decides whether SampleAlong drops the end station; an open
            // line is closed later by AddBoundaryRings treating the samples as a ring.
            var sampled = SampleAlong(featureLine, live, closed);

            _log?.Info($"\nSurface step: feature-line-hole-fallback. Handle: {featureLineId.Handle}, " +
                $"Vertices: {live.Count}, Samples: {sampled.Count}, " +
                (closed ? "Closed: yes." : $"Closed: NO -- ends {endGap:F3} ft apart; closing it straight across."));

            // The rebuild is left to AddHoleBoundariesFromFeatureLines, which rebuilds once after
            // all ids.
            var added = AddBoundaryRings(new[] { sampled.Select(p => new ZonePoint(p.X, p.Y, p.Z)) }, SurfaceBoundaryType.Hide, "feature-line-hole-fallback", rebuild: false);
            if (added > 0) _log?.Info($"\nSurface step: feature-line-hole-added-from-geometry. Handle: {featureLineId.Handle}, Rings: {added}.");
            return added > 0;
        }

        /// <summary>
        /// Dense stationing samples along the feature line, with the exact vertices merged in so
        /// no corner is lost between samples, rendered back to 3D.
        /// </summary>
        private System.Collections.Generic.List<Point3d> SampleAlong(Autodesk.Civil.DatabaseServices.FeatureLine featureLine, System.Collections.Generic.List<Point3d> vertices, bool closed) {
            // Collects stations every HoleSampleSpacing from 0, adds the station of each vertex's
            // closest point and the end station, then maps each one back to a point. The SortedSet
            // puts them in order and drops exact duplicates, so for a length of 3.5 the stations
            // are 0, 1, 2, 3, the vertex stations and 3.5.
            try {
                var total = featureLine.GetDistanceAtParameter(featureLine.EndParam);
                var distances = new System.Collections.Generic.SortedSet<double>();
                for (double s = 0; s < total; s += HoleSampleSpacing) distances.Add(s);
                foreach (var vertex in vertices) {
                    distances.Add(featureLine.GetDistAtPoint(featureLine.GetClosestPointTo(vertex, false)));
                }
                // The end station is always included; on a closed line it coincides with the start.
                distances.Add(total);
                // On a closed line the end point equals the start, so keeping it would repeat the
                // first point; any vertex station equal to the total is removed along with it.
                if (closed) distances.Remove(total); // never collapse the ring onto its start
                return distances.Select(featureLine.GetPointAtDist).ToList();
            }
            catch (System.Exception exception) when (IsBoundaryRejection(exception) || exception is System.ArgumentException) {
                _log?.Info($"\nSurface step: feature-line-hole-sample-fallback. Reason: {exception.GetType().Name}: {exception.Message}. Using PIs only.");
                return vertices;
            }
        }

        /// <summary>
        /// Each supplied ring is cleaned and split into one or more loops, and each loop is added
        /// separately with a mid-ordinate of 1. Returns how many loops were accepted and warns when
        /// none were; a null ring is treated as empty and skipped through diagnostics.
        /// </summary>
        private int AddBoundaryRings(IEnumerable<IEnumerable<ZonePoint>> boundaries, SurfaceBoundaryType boundaryType, string logPrefix, bool rebuild = true) {
            var suppliedRings = 0;
            var addedRings = 0;
            foreach (var b in boundaries) {
                suppliedRings++;
                var ring3d = (b ?? Enumerable.Empty<ZonePoint>()).Select(p => new Point3d(p.X, p.Y, p.Z)).ToList();
                var rings = PrepareBoundaryRings(ring3d, out var diagnostics);
                if (rings.Count > 1) {
                    _log?.Info($"\nSurface step: {logPrefix}-split. Original points: {ring3d.Count} -> {rings.Count} loop(s) after resolving pinch point(s).");
                }
                foreach (var diagnostic in diagnostics) {
                    _log?.Info($"\nSurface step: {logPrefix}-skip. Reason: {diagnostic.Reason}. Points: {diagnostic.Points.Count}.");
                    if (diagnostic.Reason == "self-intersecting" && diagnostic.SegA >= 0 && diagnostic.SegB >= 0) {
                        LogSelfIntersectionDetail(ObjectId.Null, diagnostic.Points, diagnostic.SegA, diagnostic.SegB, logPrefix + "-ring");
                    }
                }
                foreach (var ring in rings) {
                    try {
                        // A rejection of one loop is logged and the remaining loops are still
                        // tried.
                        _surface.BoundariesDefinition.AddBoundaries(new Point3dCollection(ring.ToArray()), 1, boundaryType, true);
                        addedRings++;
                    } catch (System.Exception exception) when (IsBoundaryRejection(exception)) {
                        _log?.Info($"\nSurface step: {logPrefix}-add-failed. Reason: {exception.GetType().Name}: {exception.Message}. Points: {ring.Count}.");
                    }
                }
            }
            // Only warns when rings were supplied, so an empty input stays silent.
            if (suppliedRings > 0 && addedRings == 0) {
                _log?.Info($"\nWARNING: {logPrefix} produced no usable ring from {suppliedRings} supplied. " +
                    (boundaryType == SurfaceBoundaryType.DataClip
                        ? "The surface is UNCLIPPED and extends past the lot-set boundary."
                        : "The cut was not applied."));
            }
            // The geometry fallback passes false and leaves the rebuild to its caller.
            if (rebuild) _surface.Rebuild();
            return addedRings;
        }

        /// <summary>
        /// Merges near-duplicate points, trims doubling-back tails, then splits the ring into
        /// independent loops at shared-vertex pinch points. Rings that still cross themselves
        /// are reported through diagnostics instead of being returned.
        /// </summary>
        private List<List<Point3d>> PrepareBoundaryRings(List<Point3d> points, out List<RingSkipDiagnostic> diagnostics) {
            diagnostics = new List<RingSkipDiagnostic>();
            var validRings = new List<List<Point3d>>();
            // A null input is reported with an empty point list, so diagnostic consumers never see
            // a null Points value.
            if (points is null || points.Count < 3) {
                diagnostics.Add(new RingSkipDiagnostic("fewer-than-three-points", points ?? new List<Point3d>(), -1, -1));
                return validRings;
            }
            // Merging first stops zero-length edges from creating false touches in the spur and
            // intersection checks that follow.
            var merged = MergeConsecutiveNearDuplicates(points);
            if (merged.Count < 3) {
                diagnostics.Add(new RingSkipDiagnostic("fewer-than-three-points-after-merge", merged, -1, -1));
                return validRings;
            }
            // Trim tails that walk out and back over their own path; see BoundaryRingSpurTrimmer.
            merged = TrimSpurs(merged);
            if (merged.Count < 3) {
                diagnostics.Add(new RingSkipDiagnostic("fewer-than-three-points-after-spur-trim", merged, -1, -1));
                return validRings;
            }
            // Valid loops and diagnostics are both filled by the recursion; a ring can produce
            // some of each.
            ResolveRingRecursive(merged, 0, validRings, diagnostics);
            return validRings;
        }

        /// <summary>
        /// Projects to plan and keeps only the indices the trimmer returns, in that order. When
        /// nothing is removed, the same list instance is returned unchanged.
        /// </summary>
        private List<Point3d> TrimSpurs(List<Point3d> ring) {
            var planar = new List<Point2dDto>(ring.Count);
            foreach (var point in ring) planar.Add(new Point2dDto(point.X, point.Y));
            var keep = BoundaryRingSpurTrimmer.IndicesToKeep(planar);
            if (keep.Count == ring.Count) return ring;
            _log?.Info($"\nSurface step: boundary-spur-trim. Removed {ring.Count - keep.Count} " +
                $"doubling-back vertex(es) of {ring.Count}; the tail enclosed no area.");
            var trimmed = new List<Point3d>(keep.Count);
            foreach (var index in keep) trimmed.Add(ring[index]);
            return trimmed;
        }

        /// <summary>
        /// Tests a plan-deduplicated copy, but accepts or splits the original 3D list so elevations
        /// are kept. For a ring of points 0 to 8 where point 2 returns at point 6, inner is points
        /// 2 to 6 (a closed loop) and outer is 0, 1, 2, 7, 8, and each is resolved in turn.
        /// </summary>
        private void ResolveRingRecursive(List<Point3d> ring3d, int depth, List<List<Point3d>> validRings, List<RingSkipDiagnostic> diagnostics) {
            if (ring3d.Count < 3) {
                diagnostics.Add(new RingSkipDiagnostic("fewer-than-three-points-after-split", ring3d, -1, -1));
                return;
            }
            var flat = FlattenForIntersectionCheck(ring3d, out var sourceIndex);
            // A copy that collapses below three distinct plan points cannot cross itself and is
            // accepted as is.
            if (flat.Count < 3 || !HasSelfIntersection(flat, out var segA, out var segB)) {
                validRings.Add(ring3d);
                return;
            }
            if (depth < MaxRingSplitDepth && TryFindSharedVertexSplit(flat, segA, segB, out var splitLow, out var splitHigh)) {
                // The split indices refer to the deduplicated copy and must be mapped back before
                // the original list is cut.
                var origLow = sourceIndex[splitLow];
                var origHigh = sourceIndex[splitHigh];
                var inner = ring3d.GetRange(origLow, origHigh - origLow + 1);
                var outer = new List<Point3d>(ring3d.GetRange(0, origLow + 1));
                outer.AddRange(ring3d.GetRange(origHigh + 1, ring3d.Count - origHigh - 1));
                ResolveRingRecursive(inner, depth + 1, validRings, diagnostics);
                ResolveRingRecursive(outer, depth + 1, validRings, diagnostics);
                return;
            }
            // The diagnostic stores the deduplicated copy, because segA and segB index that list,
            // which LogSelfIntersectionDetail relies on.
            diagnostics.Add(new RingSkipDiagnostic("self-intersecting", flat, segA, segB));
        }

        /// <summary>
        /// A crossing pair is a pinch when segment A's start meets segment B's end, which makes the
        /// loop run from segA to segB+1, or when A's end meets B's start, which makes it run from
        /// segA+1 to segB. Both tests use 3D distance. For segA = 1, segB = 5 and point 1 ≈ point
        /// 6, the split is 1 and 6.
        /// </summary>
        private static bool TryFindSharedVertexSplit(IReadOnlyList<Point3d> points, int segA, int segB, out int splitLow, out int splitHigh) {
            splitLow = -1;
            splitHigh = -1;
            var a1 = points[segA];
            var a2 = points[segA + 1];
            var b1 = points[segB];
            var b2 = points[segB + 1];
            if (a1.DistanceTo(b2) <= MinBreaklineLength) {
                splitLow = segA;
                splitHigh = segB + 1;
                return true;
            }
            if (a2.DistanceTo(b1) <= MinBreaklineLength) {
                splitLow = segA + 1;
                splitHigh = segB;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares each point with the last kept one in 3D. The caller guarantees at least three
        /// points, so points[0] exists.
        /// </summary>
        private static List<Point3d> MergeConsecutiveNearDuplicates(List<Point3d> points) {
            var merged = new List<Point3d> { points[0] };
            for (int i = 1; i < points.Count; i++) {
                if (merged[merged.Count - 1].DistanceTo(points[i]) > MinBreaklineLength) merged.Add(points[i]);
            }
            return merged;
        }

        /// <summary>
        /// Builds a working copy that drops every point lying within MinBreaklineLength of the
        /// previous kept point in plan (X and Y only), and fills sourceIndex so any split found
        /// in this working copy can be mapped back to the original point list. The input
        /// `points` is never mutated.
        /// </summary>
        private static List<Point3d> FlattenForIntersectionCheck(List<Point3d> points, out List<int> sourceIndex) {
            var flat = new List<Point3d> { points[0] };
            sourceIndex = new List<int> { 0 };
            for (int i = 1; i < points.Count; i++) {
                var last = flat[flat.Count - 1];
                // X and Y are tested separately, so the match region is a square of side 2 ×
                // MinBreaklineLength rather than a circle.
                if (Math.Abs(last.X - points[i].X) <= MinBreaklineLength
                    && Math.Abs(last.Y - points[i].Y) <= MinBreaklineLength) {
                    continue;
                }
                flat.Add(points[i]);
                sourceIndex.Add(i);
            }
            return flat;
        }
        /// <summary>
        /// Holds the four values passed to AddStandardBreaklines, in that call's argument order.
        /// </summary>
        private readonly struct BreaklineTolerances {
            public BreaklineTolerances(double supplementing, double weedingDistance, double weedingAngle, double midOrdinate) {
                Supplementing = supplementing;
                WeedingDistance = weedingDistance;
                WeedingAngle = weedingAngle;
                MidOrdinate = midOrdinate;
            }
            public double Supplementing { get; }
            public double WeedingDistance { get; }
            public double WeedingAngle { get; }
            public double MidOrdinate { get; }
        }
        /// <summary>
        /// The same values AddBreaklines passes as literals for point-list breaklines.
        /// </summary>
        private static readonly BreaklineTolerances StandardBreaklineTolerances = new BreaklineTolerances(0.1, 5, 5, 0);
        private static readonly BreaklineTolerances HoleBreaklineTolerances = new BreaklineTolerances(
            HoleSupplementingDistance,
            HoleWeedingDistance,
            HoleWeedingAngle,
            HoleArcMidOrdinate);
    }
}
