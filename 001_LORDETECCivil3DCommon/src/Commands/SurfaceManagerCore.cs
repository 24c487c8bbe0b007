/*
 * Builds Civil 3D TIN surfaces for an export request and labels them, with every drawing operation
 * going through the gateway. A main surface is built from feature lines with road tie-in,
 * limit-of-grade and boundary steps. Then one zone surface is built per unique non-hole zone
 * boundary, pond and exclusion holes are cut into whichever surface owns them, and labels are
 * applied. Cancellation checkpoints between phases can abort the run at named stages. Separate
 * helpers parse "project|owner" GUID manifest entries into owned-surface ids, and two small
 * immutable types describe curb run polylines and their elevations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Dtos;
namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Orchestrates TIN surface create + styles + edits + zones + labels.
    /// All AutoCAD / Civil 3D work is delegated through <see cref="ISurfaceGateway"/>.
    /// </summary>
    public static class SurfaceManagerCore
    {
        /// <summary>
        /// Runs the whole pipeline in a fixed order: styles, main surface, style edits, zone
        /// surfaces, hole cutting, then labels. Local collections built in the zone phase feed the
        /// hole phase. It returns a skipped, failed or ok result, and ok results carry the list of
        /// hole failures instead of throwing on them.
        /// </summary>
        public static SurfaceCreationResult CreateSurfaceAndApplyLabels(
            SurfaceCreationRequest request,
            ISurfaceGateway gateway,
            ISurfaceLogger log)
        {
            bool hasMainFeatureLines = request.FeatureLines != null && request.FeatureLines.Count > 0;
            bool hasZoneBoundaries = HasZoneBoundaries(request.BlockLots);
            bool hasRoadTieIn = request.RoadSurfaceHandles != null && request.RoadSurfaceHandles.Count > 0;
            // Zone boundaries alone are enough to continue: a request with no feature lines but
            // with zones still produces zone surfaces and a zone-only result.
            if (!hasMainFeatureLines && !hasZoneBoundaries)
            {
                log.Info("\nNo feature lines or zone boundaries provided. Surface creation skipped.");
                return SurfaceCreationResult.SkippedNoFeatureLines();
            }

            // Styles are resolved before any surface exists, so a missing style fails the run
            // without leaving partial surfaces in the drawing.
            StyleSet styles = StyleResolver.Resolve(gateway, request.StyleNames, request.Settings, log);
            if (!styles.IsComplete) return SurfaceCreationResult.FailedStyleResolution(styles.Failure.Value);

            // Limit-of-grade handles are excluded from labeling before any surface or label step
            // that receives them.
            gateway.ExcludeFromLabeling(request.BlockLots.LimitOfGradeHandles);

            var mainSurface = SurfaceHandle.Null;
            if (hasMainFeatureLines)
            {
                CadExportCancellationService.ThrowIfRequested("surface-main");
                log.Info("\nSurface step: main-surface-create-start.");
                mainSurface = gateway.CreateSurface(request.MainSurfaceName, styles.Surface);
                if (mainSurface.IsNull)
                    return SurfaceCreationResult.FailedMainSurfaceCreation();
                log.Info("\nSurface step: main-surface-create-complete.");

                CadExportCancellationService.ThrowIfRequested("surface-main-created");

                // Road rings are classified against the outer ring of the lot set footprint. If
                // the footprint is missing, cannot be read or has no ring of three or more points,
                // the ring is empty and road tie-in is turned off for the main surface.
                var roadCleanBoundary = ToOuterRing(request.LotSetBoundary);
                bool roadTieInRuleSet = hasRoadTieIn && roadCleanBoundary.Count > 0;
                if (hasRoadTieIn && !roadTieInRuleSet)
                    log.Info("\nRoad tie-in skipped for the main surface — no LotSetPolygon footprint to classify road rings against.");
                if (roadTieInRuleSet)
                {
                    log.Info("\nSurface step: main-road-tie-in-breaklines-start.");
                    // Road tie-in breaklines go in before the ordinary feature-line breaklines;
                    // the same order is used for each zone surface below.
                    gateway.AddRoadTieInBreaklines(
                        mainSurface,
                        request.RoadSurfaceHandles,
                        roadCleanBoundary,
                        request.FeatureLines,
                        request.BlockLots.LimitOfGradeHandles);
                    log.Info("\nSurface step: main-road-tie-in-breaklines-complete.");
                }

                log.Info($"\nSurface step: main-breaklines-start. Count: {request.FeatureLines.Count}.");
                gateway.AddBreaklines(mainSurface, request.FeatureLines);
                log.Info("\nSurface step: main-breaklines-complete.");
                CadExportCancellationService.ThrowIfRequested("surface-main-breaklines");
                log.Info("\nSurface step: main-limit-of-grade-breaklines-start.");
                gateway.AddLimitOfGradeBreaklines(
                    mainSurface,
                    request.BlockLots.LimitOfGradeHandles,
                    request.FeatureLines);
                log.Info("\nSurface step: main-limit-of-grade-breaklines-complete.");

                // The surface boundary is added only after all breakline steps, and the road hide
                // boundary follows it.
                if (request.LotSetBoundary != null)
                {
                    log.Info("\nSurface step: main-boundary-start.");
                    gateway.AddSurfaceBoundary(mainSurface, request.LotSetBoundary);
                    log.Info("\nSurface step: main-boundary-complete.");
                }

                if (roadTieInRuleSet)
                {
                    log.Info("\nSurface step: main-road-tie-in-hide-boundary-start.");
                    gateway.AddRoadTieInHideBoundary(
                        mainSurface,
                        request.RoadSurfaceHandles,
                        roadCleanBoundary,
                        request.FeatureLines);
                    log.Info("\nSurface step: main-road-tie-in-hide-boundary-complete.");
                }
            }
            else
            {
                log.Info("\nNo main feature lines provided — skipping main surface creation (zone-only export).");
            }

            CadExportCancellationService.ThrowIfRequested("surface-style-edits");
            // Style edit failures are logged and swallowed, so a bad style edit never stops
            // surface creation or labeling.
            try
            {
                log.Info("\nSurface step: style-edits-start.");
                gateway.ApplyStandardStyleEdits(request.StyleNames);
                log.Info("\nSurface step: style-edits-complete.");
            }
            catch (Exception editEx)
            {
                log.Info("\nApplyStandardStyleEdits failed (non-fatal, continuing): " + editEx.Message);
            }

            // These collections outlive the zone phase: zone surfaces feed labeling, while the
            // uuid maps and the hole list feed hole targeting. They stay empty when there are no
            // zone boundaries.
            var zoneSurfaces = new List<(SurfaceHandle handle, IReadOnlyList<IReadOnlyList<ZonePoint>> boundaries)>();
            var zoneSurfacesByUuid = new Dictionary<string, SurfaceHandle>();
            var allHoleEntries = new List<ZoneBoundaryEntry>();
            var holeEntriesByUuid = new Dictionary<string, ZoneBoundaryEntry>();
            if (hasZoneBoundaries)
            {
                var rawBoundaries = request.BlockLots.ZoneBoundaries;
                // Deduplication matches on geometry, not on id. The first entry with a given point
                // signature wins, and entries without points are dropped before any counting or
                // naming.
                var uniqueBoundaries = DeduplicateBoundaries(rawBoundaries);
                // Holes and zones share one id lookup so a hole's parent chain can be walked
                // through other holes. If two entries share an id, the later one replaces the
                // earlier.
                foreach (var holeEntry in uniqueBoundaries)
                {
                    string holeUuid = holeEntry.LotSetId ?? string.Empty;
                    if (!string.IsNullOrEmpty(holeUuid)) holeEntriesByUuid[holeUuid] = holeEntry;
                }
                // Ponds and exclusions get no surface of their own; they are only cut as holes
                // later.
                var nonPondBoundaries = uniqueBoundaries
                    .Where(b => !IsHoleType(b))
                    .ToList();
                allHoleEntries = uniqueBoundaries.Where(IsHoleType).ToList();
                var zoneSurfaceNames = BuildZoneSurfaceNames(nonPondBoundaries, request.ZoneSurfaceName);
                log.Info($"\nZone boundaries found: {rawBoundaries.Count}, " +
                    $"after dedup: {uniqueBoundaries.Count} ({nonPondBoundaries.Count} zones, " +
                    $"{allHoleEntries.Count} ponds/exclusions). Creating one surface per unique zone.");

                for (int i = 0; i < nonPondBoundaries.Count; i++)
                {
                    CadExportCancellationService.ThrowIfRequested("zone-surface");
                    string boundaryUuid = nonPondBoundaries[i].LotSetId ?? string.Empty;
                    string zoneSurfaceName = zoneSurfaceNames.TryGetValue(boundaryUuid, out string? namedSurface)
                        ? namedSurface
                        : $"{request.ZoneSurfaceName}_{i + 1}";
                    log.Info($"\nCreating zone surface: {zoneSurfaceName} (boundary {i + 1} of {nonPondBoundaries.Count})");

                    // Each zone gets its own single-boundary copy of the block-lot data. High
                    // central points are filtered to those whose LotSetId matches this zone.
                    // Limit-of-grade and adjacent lot line handles are shared unchanged with every
                    // zone.
                    var zblEntry = new BlockLots
                    {
                        ZoneBoundaries = new List<ZoneBoundaryEntry>
                        {
                            nonPondBoundaries[i]
                        },
                        ZoneHighCentralPoints = request.BlockLots.ZoneHighCentralPoints?
                            .Where(point => point?.LotSetId == nonPondBoundaries[i].LotSetId)
                            .ToList()
                    };
                    zblEntry.LimitOfGradeHandles = request.BlockLots.LimitOfGradeHandles;
                    zblEntry.AdjacentLotLineHandles = request.BlockLots.AdjacentLotLineHandles;
                    var zbl = zblEntry;

                    log.Info(
                        $"\nZone geometry prepared: BoundaryId: {boundaryUuid}, " +
                        $"{$"HighCentralPoints: {zbl.ZoneHighCentralPoints?.Count ?? 0}."}");

                    var zoneSurface = gateway.CreateSurface(zoneSurfaceName, styles.Surface);
                    log.Info($"\nZone surface created: {!zoneSurface.IsNull} for {zoneSurfaceName}");

                    // A zone whose surface could not be created is not recorded by uuid. Holes
                    // parented to it therefore fall through to the main surface in
                    // ResolvePondTargetSurface.
                    if (zoneSurface.IsNull)
                    {
                        log.Info($"\nSkipping zone surface {zoneSurfaceName} — creation returned null.");
                        continue;
                    }

                    // The zone's own boundary points, closed into a ring, take the place of the
                    // lot set footprint that the main surface uses for road tie-in.
                    var zoneRoadBoundary = hasRoadTieIn ? ToZonePoints(nonPondBoundaries[i].Points) : null;
                    if (hasRoadTieIn)
                    {
                        log.Info($"\nSurface step: zone-road-tie-in-breaklines-start. Zone: {zoneSurfaceName}.");
                        gateway.AddRoadTieInBreaklines(
                            zoneSurface,
                            request.RoadSurfaceHandles,
                            zoneRoadBoundary!,
                            null,
                            zbl.LimitOfGradeHandles);
                        log.Info($"\nSurface step: zone-road-tie-in-breaklines-complete. Zone: {zoneSurfaceName}.");
                    }

                    gateway.RunZoneStrategy(
                        zoneSurface,
                        zbl,
                        request.ExportName,
                        request.UseZoneHighCentralPoints,
                        request.AddZoneCogoPoints);

                    if (hasRoadTieIn)
                    {
                        log.Info($"\nSurface step: zone-road-tie-in-hide-boundary-start. Zone: {zoneSurfaceName}.");
                        gateway.AddRoadTieInHideBoundary(
                            zoneSurface,
                            request.RoadSurfaceHandles,
                            zoneRoadBoundary!,
                            null);
                        log.Info($"\nSurface step: zone-road-tie-in-hide-boundary-complete. Zone: {zoneSurfaceName}.");
                    }

                    // The boundary rings gathered here are kept with the surface and later drive
                    // zone labeling.
                    var closedBoundaries = ZoneGeometryBuilder.GetClosedBoundaries(zbl)
                        .Select(r => (IReadOnlyList<ZonePoint>)r).ToList();
                    log.Info(
                        $"\nZone strategy complete for {zoneSurfaceName}; " +
                        $"{closedBoundaries.Count} boundary ring(s) for labeling.");
                    zoneSurfaces.Add((zoneSurface, closedBoundaries));

                    // Zones with an empty id still get a surface and labels, but they can never be
                    // a hole target.
                    if (!string.IsNullOrEmpty(boundaryUuid))
                    {
                        if (zoneSurfacesByUuid.ContainsKey(boundaryUuid))
                            log.Info($"\nWARNING: duplicate zone boundary uuid {boundaryUuid} — keeping the first surface for pond targeting.");
                        else
                            zoneSurfacesByUuid[boundaryUuid] = zoneSurface;
                    }
                }
                log.Info($"\nZone surfaces complete. Total zone pairs: {zoneSurfaces.Count}");
            }
            else
            {
                log.Info("\nNo zone boundaries — skipping zone surface creation.");
            }

            CadExportCancellationService.ThrowIfRequested("pond-boundary");
            // Holes are batched per target surface so each surface receives a single
            // AddFeatureLineHoles call. holeLabelById maps each feature line handle back to the
            // pond or exclusion that queued it.
            var holeFailures = new List<string>();
            var batchJobs = new List<(SurfaceHandle target, List<string> handles)>();
            var holeLabelById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var holeEntry in allHoleEntries)
            {
                string holeLabel = (IsExclusion(holeEntry) ? "exclusion" : "pond") + " " + holeEntry.LotSetId;

                var handles = holeEntry.FeatureLineHandles ?? new List<string>();
                if (handles.Count == 0)
                {
                    ReportHoleFailure(holeFailures, log, holeLabel + ": no FeatureLine in its boundary lineage");
                    continue;
                }

                // When zones are missing this may return the main surface, which is null in a
                // zone-only export; that case is reported as a failure.
                var target = ResolvePondTargetSurface(holeEntry, holeEntriesByUuid, zoneSurfacesByUuid, mainSurface);
                if (target.IsNull)
                {
                    ReportHoleFailure(holeFailures, log, holeLabel + ": no target surface to cut it into");
                    continue;
                }

                // Targets are compared with Equals, so holes that resolve to the same surface
                // share one job.
                int jobIndex = batchJobs.FindIndex(j => j.target.Equals(target));
                if (jobIndex < 0)
                {
                    batchJobs.Add((target, new List<string>()));
                    jobIndex = batchJobs.Count - 1;
                }
                // A handle claimed by an earlier hole is skipped. It is cut once, and failures for
                // it are reported under the first hole's label.
                foreach (var handle in handles)
                {
                    if (holeLabelById.ContainsKey(handle)) continue;
                    holeLabelById[handle] = holeLabel;
                    batchJobs[jobIndex].handles.Add(handle);
                }
                log.Info($"\nQueued {holeLabel} hole from FeatureLine(s) {string.Join(", ", handles)}.");
            }

            foreach (var job in batchJobs)
            {
                log.Info($"\nCutting pond/exclusion hole(s) from {job.handles.Count} FeatureLine(s) into target surface.");
                // The gateway returns the handles it could not cut; a null return is treated as no
                // failures.
                var failed = gateway.AddFeatureLineHoles(job.target, job.handles);
                foreach (var failedHandle in failed ?? new List<string>())
                {
                    string failedLabel = holeLabelById.TryGetValue(failedHandle, out string? knownLabel)
                        ? knownLabel
                        : "pond/exclusion";
                    ReportHoleFailure(
                        holeFailures,
                        log,
                        failedLabel + $": FeatureLine {failedHandle} is not in the drawing or was rejected as a boundary");
                }
                // Breaklines are normalized after each target's holes are cut, once per target
                // surface.
                gateway.NormalizeBreaklinesBeforeBoundaries(job.target);
            }

            var allFeatureLineHandles = new List<FeatureLineHandle>(request.FeatureLines ?? new List<FeatureLineHandle>());
            // Zone surfaces are handed to labeling only when the request asks for it; otherwise an
            // empty list is passed and only the main surface and feature lines are labeled.
            var labelInputs = new LabelOrchestrator.Inputs(
                mainSurface,
                allFeatureLineHandles,
                request.LabelZoneSurfaces ? zoneSurfaces : new List<(SurfaceHandle, IReadOnlyList<IReadOnlyList<ZonePoint>>)>(),
                styles,
                request.Settings);

            CadExportCancellationService.ThrowIfRequested("surface-labels");
            log.Info("\nSurface step: labels-start.");
            LabelOrchestrator.ApplyLabels(labelInputs, gateway);
            log.Info("\nSurface step: labels-complete.");
            CadExportCancellationService.ThrowIfRequested("grading-limit-labels");

            // Spot elevation and slope labels on limit-of-grade lines are placed on the main
            // surface only, and are skipped in zone-only exports.
            if (!mainSurface.IsNull && request.Settings.SurfaceElevationPoints)
            {
                log.Info("\nSurface step: labels-spot-grading-limit-start.");
                gateway.AddSpotElevationLabelsForHandles(
                    mainSurface,
                    request.BlockLots.LimitOfGradeHandles,
                    spotLabelStyle: styles.SpotLabel,
                    markerStyle: styles.Marker,
                    boundaryGeometry: request.LotSetBoundary,
                    excludeBoundaryGeometries: null);
                log.Info("\nSurface step: labels-spot-grading-limit-complete.");
            }

            if (!mainSurface.IsNull && request.Settings.SurfaceSlopeLabels)
            {
                log.Info("\nSurface step: labels-slope-grading-limit-start.");
                gateway.AddSurfaceSlopeLabelsForHandles(
                    mainSurface,
                    request.BlockLots.LimitOfGradeHandles,
                    labelStyle: styles.SlopeLabel,
                    boundaryGeometry: request.LotSetBoundary,
                    excludeBoundaryGeometries: null);
                log.Info("\nSurface step: labels-slope-grading-limit-complete.");
            }

            // In a zone-only run mainSurface is still null, so a separate result kind is returned
            // that does not carry a surface.
            if (!hasMainFeatureLines)
                return SurfaceCreationResult.OkZoneOnly(holeFailures);

            return SurfaceCreationResult.Ok(mainSurface, holeFailures);
        }

        /// <summary>Logs a per-hole failure AND records it so it can be surfaced at the end of the run.</summary>
        private static void ReportHoleFailure(List<string> holeFailures, ISurfaceLogger log, string failure)
        {
            holeFailures.Add(failure);
            log.Info("\nERROR: hole not cut -- " + failure + ".");
        }

        /// <summary>
        /// Names zones by parent-child nesting, keyed by LotSetId. A parent must come earlier in
        /// the list, or the child is treated as a root. With base "Zone" and entries A (root, no
        /// type), B (child of A, type "pad"), C (child of A, no type) and D (root, type "lot"), the
        /// names are Zone_1, Zone_1_pad1, Zone_1_sub2 and Zone_lot2. Child numbers count across all
        /// types under one parent.
        /// </summary>
        private static Dictionary<string, string> BuildZoneSurfaceNames(
            List<ZoneBoundaryEntry> boundaries,
            string baseName)
        {
            var names = new Dictionary<string, string>();
            var childIndexes = new Dictionary<string, int>();
            int rootIndex = 0;

            foreach (var boundary in boundaries)
            {
                string boundaryUuid = boundary.LotSetId ?? string.Empty;
                string? parentUuid = boundary.ParentZoneUuid;
                if (string.IsNullOrEmpty(parentUuid) || !names.TryGetValue(parentUuid, out string? parentName))
                {
                    rootIndex++;
                    names[boundaryUuid] = string.IsNullOrWhiteSpace(boundary.ZoneType)
                        ? $"{baseName}_{rootIndex}"
                        : $"{baseName}_{boundary.ZoneType}{rootIndex}";
                    continue;
                }

                childIndexes.TryGetValue(parentUuid, out int childIndex);
                childIndex++;
                childIndexes[parentUuid] = childIndex;
                string zoneType = string.IsNullOrWhiteSpace(boundary.ZoneType) ? "sub" : boundary.ZoneType;
                names[boundaryUuid] = $"{parentName}_{zoneType}{childIndex}";
            }

            return names;
        }

        /// <summary>
        /// Entries keep their input order. Matching is exact on the rounded signature, so the same
        /// ring written from a different start vertex or in reverse direction counts as distinct.
        /// </summary>
        private static List<ZoneBoundaryEntry> DeduplicateBoundaries(List<ZoneBoundaryEntry> source)
        {
            var result = new List<ZoneBoundaryEntry>();
            var seen = new HashSet<string>();
            foreach (var entry in source)
            {
                if (entry?.Points == null || entry.Points.Count == 0) continue;
                string sig = BuildBoundarySignature(entry.Points);
                if (seen.Add(sig))
                    result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// Each usable vertex becomes "x,y[,z];" with every coordinate rounded to 4 decimals.
        /// Vertices with fewer than two coordinates add nothing to the signature.
        /// </summary>
        private static string BuildBoundarySignature(List<List<double>> points)
        {
            var sb = new StringBuilder();
            foreach (var p in points)
            {
                if (p == null || p.Count < 2) continue;
                sb.Append(Math.Round(p[0], 4)).Append(',');
                sb.Append(Math.Round(p[1], 4)).Append(',');
                if (p.Count > 2)
                    sb.Append(Math.Round(p[2], 4));
                sb.Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the owner ids of manifest entries whose project matches projectId. An unparsable
        /// projectId or a null manifest gives an empty set. Both sides are normalized to the
        /// hyphenated "D" GUID form, so braces or case differences in the input still match.
        /// Malformed entries are dropped silently.
        /// </summary>
        internal static HashSet<string> GetOwnedSurfaceIds(
            string? projectId,
            IEnumerable<string>? manifestEntries)
        {
            if (!Guid.TryParse(projectId, out Guid projectGuid))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string projectKey = projectGuid.ToString("D");

            return new HashSet<string>(
                (manifestEntries ?? Enumerable.Empty<string>())
                    .Select(entry =>
                    {
                        return TryParseSurfaceManifestEntry(entry, out string? parsedProjectId, out string? parsedOwnerId)
                            ? new
                            {
                                ProjectId = parsedProjectId,
                                OwnerId = parsedOwnerId
                            }
                            : null;
                    })
                    .Where(entry => entry != null && entry.ProjectId.Equals(projectKey, StringComparison.OrdinalIgnoreCase))
                    .Select(entry => entry.OwnerId),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An entry must split into exactly two GUIDs on '|'. A null entry becomes an empty string,
        /// which splits into one part and so fails. On failure both outputs are null.
        /// </summary>
        internal static bool TryParseSurfaceManifestEntry(
            string? entry,
            out string? projectId,
            out string? ownerId)
        {
            string[] parts = (entry ?? string.Empty).Split('|');
            if (parts.Length == 2
                && Guid.TryParse(parts[0], out Guid projectGuid)
                && Guid.TryParse(parts[1], out Guid ownerGuid))
            {
                projectId = projectGuid.ToString("D");
                ownerId = ownerGuid.ToString("D");
                return true;
            }

            projectId = null;
            ownerId = null;
            return false;
        }

        private static bool HasZoneBoundaries(BlockLots? blockLots)
        {
            return blockLots?.ZoneBoundaries != null
                && blockLots.ZoneBoundaries.Count > 0;
        }

        /// <summary>
        /// Zone type matching for ponds and exclusions ignores case; any other type, or a null
        /// entry, counts as a regular zone.
        /// </summary>
        private static bool IsPond(ZoneBoundaryEntry? entry)
            => string.Equals(entry?.ZoneType, "pond", StringComparison.OrdinalIgnoreCase);

        private static bool IsExclusion(ZoneBoundaryEntry? entry)
            => string.Equals(entry?.ZoneType, "exclusion", StringComparison.OrdinalIgnoreCase);

        private static bool IsHoleType(ZoneBoundaryEntry? entry) => IsPond(entry) || IsExclusion(entry);

        /// <summary>
        /// Caps the parent walk so that a cycle in ParentZoneUuid links cannot loop forever.
        /// </summary>
        private const int MaxPondAncestorWalk = 32;

        /// <summary>
        /// Walks up the hole's parent chain and returns the first ancestor that has a zone surface.
        /// Hole ancestors are passed through, so nested holes work. For an exclusion under pond P
        /// under zone Z, P has no surface but is a hole, so the walk moves on to Z and returns Z's
        /// surface. An unknown id, a non-hole ancestor without a surface, or hitting the cap
        /// returns the main surface.
        /// </summary>
        private static SurfaceHandle ResolvePondTargetSurface(
            ZoneBoundaryEntry pond,
            Dictionary<string, ZoneBoundaryEntry> entriesByUuid,
            Dictionary<string, SurfaceHandle> zoneSurfacesByUuid,
            SurfaceHandle mainSurface)
        {
            string? uuid = pond?.ParentZoneUuid;
            for (int i = 0; i < MaxPondAncestorWalk && !string.IsNullOrEmpty(uuid); i++)
            {
                if (zoneSurfacesByUuid.TryGetValue(uuid, out SurfaceHandle zoneSurface)) return zoneSurface;
                if (!entriesByUuid.TryGetValue(uuid, out ZoneBoundaryEntry? entry) || !IsHoleType(entry)) break;
                uuid = entry.ParentZoneUuid;
            }

            return mainSurface;
        }

        /// <summary>
        /// Picks the ring with the largest absolute plan area among rings with more than two
        /// points, sets Z to 0, and closes it by repeating the first vertex. Any exception from
        /// GetRings yields an empty list.
        /// </summary>
        private static List<ZonePoint> ToOuterRing(IRingSource? ringSource)
        {
            var result = new List<ZonePoint>();
            if (ringSource == null) return result;

            IReadOnlyList<IReadOnlyList<Point2dDto>>? rings;
            try { rings = ringSource.GetRings(); }
            catch (Exception) { return result; }
            if (rings == null || rings.Count == 0) return result;

            var largest = (List<ZonePoint>?)rings
                .Where(r => r != null && r.Count > 2)
                .Select(r => r.Select(p => new ZonePoint(p.X, p.Y, 0.0)).ToList())
                .OrderByDescending(RoadBorderRingSelector.AbsoluteArea2D)
                .FirstOrDefault();
            if (largest == null) return result;

            if (!largest[0].Equals(largest[largest.Count - 1]))
                largest.Add(largest[0]);
            return largest;
        }

        /// <summary>
        /// Missing Z values default to 0, vertices with fewer than two coordinates are skipped, and
        /// a non-empty result is closed by repeating its first point.
        /// </summary>
        private static List<ZonePoint> ToZonePoints(List<List<double>>? points)
        {
            var result = new List<ZonePoint>();
            if (points == null) return result;
            foreach (var p in points)
            {
                if (p == null || p.Count < 2) continue;
                result.Add(new ZonePoint(p[0], p[1], p.Count > 2 ? p[2] : 0.0));
            }
            if (result.Count > 0 && !result[0].Equals(result[result.Count - 1]))
                result.Add(result[0]);
            return result;
        }
    }

    /// <summary>One vertex of a run: a planview position and, for the arc after
    /// this vertex, its polyline bulge.</summary>
    public sealed class CurbRunVertex
    {
        public CurbRunVertex(double x, double y, double bulge)
        {
            X = x;
            Y = y;
            Bulge = bulge;
        }

        /// <summary>Planview X coordinate.</summary>
        public double X { get; }

        /// <summary>Planview Y coordinate.</summary>
        public double Y { get; }

        /// <summary>The bulge of the arc FROM this vertex TO the next one (0 = straight).</summary>
        public double Bulge { get; }
    }

    /// <summary>
    /// The plan for one run: its polyline vertices (bulge at the START of each arc)
    /// and the elevations along them.
    /// </summary>
    public sealed class CurbRunPlan
    {
        /// <summary>
        /// Null lists are replaced with empty ones, so Vertices and PiElevations are never null.
        /// </summary>
        public CurbRunPlan(
            IReadOnlyList<CurbRunVertex> vertices,
            double? seedElevation,
            IReadOnlyList<double?> piElevations)
        {
            Vertices = vertices ?? new System.Collections.Generic.List<CurbRunVertex>();
            SeedElevation = seedElevation;
            PiElevations = piElevations ?? new System.Collections.Generic.List<double?>();
        }

        /// <summary>The polyline's vertices (planview).</summary>
        public IReadOnlyList<CurbRunVertex> Vertices { get; }

        /// <summary>
        /// The seed elevation of the run; null when the run has none.
        /// </summary>
        public double? SeedElevation { get; }

        /// <summary>
        /// The elevations along the run, in order; an entry may be null.
        /// </summary>
        public IReadOnlyList<double?> PiElevations { get; }
    }
}
