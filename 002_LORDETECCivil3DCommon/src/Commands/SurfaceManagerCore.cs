/*
 * Builds the terrain surfaces for an export through an ISurfaceGateway and then labels them,
 * returning a result object instead of throwing for expected failures. The main surface is created
 * only when roadbed feature lines exist, and its edits run in a fixed order: road tie-in,
 * breaklines, limit-of-grade, boundary, then hiding the tie-in boundary span. Zone boundaries are
 * deduplicated and split into soil zones, which get one surface each, and ponds or exclusions,
 * which become holes. Each hole is cut into the surface of its nearest zone ancestor, or into the
 * main surface. Local maps tie each zone uuid to its surface and each feed line to the first hole
 * that claimed it. Small static helpers name zones, build geometry signatures and rings, and parse
 * "project|owner" manifest entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands
{
    // Gateway-driven Surface Manager — the autocad-agnostic heart of CreateTerrainModel (API-first:
    // the command is a thin DocumentLock adapter that resolves a real ISurfaceGateway and delegates here).
    public static class SurfaceManagerCore
    {
        /// <summary>
        /// Upper bound on the parent steps in ResolvePondTargetSurface. A hole-type chain that is
        /// longer than this, or one that loops back on itself, stops here and falls back to the
        /// main surface.
        /// </summary>
        private const int MaxPondAncestorWalk = 32;

        /// <summary>
        /// Runs the whole pipeline in one call. The cancellation checkpoints between steps are
        /// tagged so an abort can be traced to a stage. Pond and exclusion problems are collected
        /// and returned in the result rather than ending the run.
        /// </summary>
        public static SurfaceCreationResult CreateSurfaceAndApplyLabels(
            SurfaceCreationRequest request,
            ISurfaceGateway gateway,
            ISurfaceLogger log)
        {
            // Roadbeds alone decide whether a main surface is built. Without them the run is
            // zone-only.
            bool hasRoadbeds = request.FeatureLines != null && request.FeatureLines.Count > 0;
            // Returns false for a null BlockLots, a null list or an empty list.
            bool hasZoneBoundaries = HasZoneBoundaries(request.BlockLots);
            // Tie-ins are optional extras and never start a run on their own.
            bool hasRoadTieIns = request.RoadSurfaceHandles != null && request.RoadSurfaceHandles.Count > 0;

            // Nothing is created and no styles are resolved when both inputs are empty.
            if (!hasRoadbeds && !hasZoneBoundaries)
            {
                log.Info("\nNo feature lines or zone boundaries provided. Surface creation skipped.");
                return SurfaceCreationResult.SkippedNoFeatureLines();
            }

            // Styles are resolved before any surface exists, so a failure here leaves nothing
            // half-built in the drawing.
            StyleSet styles = StyleResolver.Resolve(gateway, request.StyleNames, request.Settings, log);
            if (!styles.IsComplete)
            {
                // An incomplete StyleSet is expected to carry its Failure. The value is forwarded
                // unchanged.
                return SurfaceCreationResult.FailedStyleResolution(styles.Failure!.Value);
            }

            // Limit-of-grade islands are excluded from labeling. Single registration point for the whole run.
            gateway.ExcludeFromLabeling(request.BlockLots.LimitOfGradeHandles);

            // Stays null in a zone-only run. Later steps check IsNull before labelling, and a hole
            // whose target resolves to this null handle is reported as having no target surface.
            SurfaceHandle mainSurface = SurfaceHandle.Null;

            if (hasRoadbeds)
            {
                // Cancellation checkpoint before the first drawing edit.
                CadExportCancellationService.ThrowIfRequested("surface-main");

                // Main surface from roadbed + lot-split breaklines (+ limit-of-grade islands).
                log.Info("\nSurface step: main-surface-create-start.");
                // The main surface takes its name from the request and the resolved surface style.
                mainSurface = gateway.CreateSurface(request.MainSurfaceName, styles.Surface);
                if (mainSurface.IsNull)
                {
                    // Returns before any edits if the gateway could not create the surface.
                    return SurfaceCreationResult.FailedMainSurfaceCreation();
                }

                log.Info("\nSurface step: main-surface-create-complete.");
                CadExportCancellationService.ThrowIfRequested("surface-main-created");
                // Empty when LotSetBoundary is null, its rings cannot be read, or no ring has at
                // least three points.
                var mainLotSetFootprint = ToOuterRing(request.LotSetBoundary);
                // Tie-in wiring needs both the road surfaces and a footprint to sort their rings
                // against.
                bool wireRoadTieIn = hasRoadTieIns && mainLotSetFootprint.Count > 0;
                if (hasRoadTieIns && !wireRoadTieIn)
                {
                    log.Info("\nRoad tie-in skipped for the main surface — no LotSetPolygon footprint "
                             + "to classify road rings against.");
                }

                // Road tie-in goes first and in its OWN edit pass, straight after the surface is
                // created — driving the SAME surface afterwards (the bulk breakline add and, above all,
                // AddSurfaceBoundaries) recompiles it and strips the edits again.
                if (wireRoadTieIn)
                {
                    log.Info("\nSurface step: main-road-tie-in-breaklines-start.");
                    // On the main surface, the roadbed feature lines and limit-of-grade handles
                    // are passed along with the footprint. The zone pass below passes null for the
                    // feature lines.
                    gateway.AddRoadTieInBreaklines(mainSurface, request.RoadSurfaceHandles,
                        mainLotSetFootprint, request.FeatureLines,
                        request.BlockLots.LimitOfGradeHandles);
                    log.Info("\nSurface step: main-road-tie-in-breaklines-complete.");
                }

                // Add breaklines to main surface.
                log.Info($"\nSurface step: main-breaklines-start. Count: {request.FeatureLines.Count}.");
                // Bulk add of every roadbed feature line as a breakline.
                gateway.AddBreaklines(mainSurface, request.FeatureLines);
                log.Info("\nSurface step: main-breaklines-complete.");
                CadExportCancellationService.ThrowIfRequested("surface-main-breaklines");

                // Add limit-of-grade breaklines (islands the surface excludes from its triangles).
                log.Info("\nSurface step: main-limit-of-grade-breaklines-start.");
                // Receives the feature lines as well as the limit-of-grade handles.
                gateway.AddLimitOfGradeBreaklines(mainSurface, request.BlockLots.LimitOfGradeHandles,
                    request.FeatureLines);
                log.Info("\nSurface step: main-limit-of-grade-breaklines-complete.");

                // Add boundary to main surface.
                if (request.LotSetBoundary != null)
                {
                    log.Info("\nSurface step: main-boundary-start.");
                    // Skipped when there is no lot-set boundary. The footprint is then empty too,
                    // so the tie-in steps are already off.
                    gateway.AddSurfaceBoundary(mainSurface, request.LotSetBoundary);
                    log.Info("\nSurface step: main-boundary-complete.");
                }

                // Hide the road-interior span of the lot-set boundary: the find-or-create perimeter
                // edit MUST run after the boundary add — edits made before would be recompiled away.
                if (wireRoadTieIn)
                {
                    log.Info("\nSurface step: main-road-tie-in-hide-boundary-start.");
                    // The zone build repeats this same two-step tie-in pattern, with the owner
                    // ring taken from the zone boundary itself.
                    gateway.AddRoadTieInHideBoundary(mainSurface, request.RoadSurfaceHandles,
                        mainLotSetFootprint, request.FeatureLines);
                    log.Info("\nSurface step: main-road-tie-in-hide-boundary-complete.");
                }
            }
            else
            {
                log.Info("\nNo main feature lines provided — skipping main surface creation (zone-only export).");
            }

            // Checkpoint reached in both the roadbed and zone-only branches.
            CadExportCancellationService.ThrowIfRequested("surface-style-edits");

            // Apply standard style edits — failure is non-fatal, logs and continues.
            try
            {
                log.Info("\nSurface step: style-edits-start.");
                // Any exception here is swallowed and only its message is logged, so a style-edit
                // failure never stops the surfaces or labels.
                gateway.ApplyStandardStyleEdits(request.StyleNames);
                log.Info("\nSurface step: style-edits-complete.");
            }
            catch (Exception ex)
            {
                // Only the message is kept; the exception and its stack trace are dropped.
                log.Info("\nApplyStandardStyleEdits failed (non-fatal, continuing): " + ex.Message);
            }

            // Create per-zone surfaces from zoneBoundaries (closed lot boundaries per zone).
            var zoneSurfacePairs = new List<(SurfaceHandle Handle, IReadOnlyList<IReadOnlyList<ZonePoint>> Boundaries)>();
            // Maps zone uuid to the first surface created for it. Only zones whose surface
            // creation succeeded are entered, so ponds under a failed zone fall through to the
            // main surface.
            var zoneSurfacesByZoneUuid = new Dictionary<string, SurfaceHandle>();
            // Hole-type entries (ponds and exclusions) after dedup. They are processed after all
            // zone surfaces exist.
            var zonePondBoundaries = new List<ZoneBoundaryEntry>();
            // Holds every deduplicated entry with a non-empty LotSetId, holes included, so the
            // ancestor walk can step through parent ponds. A repeated uuid keeps the last entry.
            var allZoneBoundariesByUuid = new Dictionary<string, ZoneBoundaryEntry>();

            if (hasZoneBoundaries)
            {
                // Non-null here because hasZoneBoundaries was checked.
                var zoneBoundaries = request.BlockLots.ZoneBoundaries!;

                // Deduplicate: collapse identical polygon geometry for surface creation/labeling.
                var zoneBoundariesForLabeling = DeduplicateBoundaries(zoneBoundaries);

                // Map the boundary lineage so a pond nested under another pond/exclusion can
                // walk up to the containing zone before selecting an ingress target.
                foreach (var b in zoneBoundariesForLabeling)
                {
                    // Entries without a LotSetId cannot be a parent in the lineage map and are
                    // left out of it.
                    string uuid = b.LotSetId ?? string.Empty;
                    if (!string.IsNullOrEmpty(uuid))
                    {
                        allZoneBoundariesByUuid[uuid] = b;
                    }
                }

                // Ponds and exclusions are surface holes, not soil zone surfaces.
                List<ZoneBoundaryEntry> nonPondBoundaries = zoneBoundariesForLabeling
                    .Where(b => !IsHoleType(b))
                    .ToList();
                // Pond and exclusion matching ignores case, so "Pond" and "EXCLUSION" count as
                // holes.
                zonePondBoundaries = zoneBoundariesForLabeling.Where(IsHoleType).ToList();
                // Names are keyed by uuid. Entries with a null or empty LotSetId share the "" key,
                // and the later one overwrites the earlier name.
                var zoneNames = BuildZoneSurfaceNames(nonPondBoundaries, request.ZoneSurfaceName);

                log.Info($"\nZone boundaries found: {zoneBoundaries.Count}, " +
                    $"after dedup: {zoneBoundariesForLabeling.Count} " +
                    $"({nonPondBoundaries.Count} zones, {zonePondBoundaries.Count} ponds/exclusions). " +
                    $"Creating one surface per unique zone.");

                // The index i is 1-based in the logs and in the numbered fallback name.
                for (int i = 0; i < nonPondBoundaries.Count; i++)
                {
                    CadExportCancellationService.ThrowIfRequested("zone-surface");
                    var zoneBoundary = nonPondBoundaries[i];
                    string zoneId = zoneBoundary.LotSetId ?? string.Empty;
                    string zoneSurfaceName = zoneNames.TryGetValue(zoneId, out var mapped)
                        ? mapped
                        : $"{request.ZoneSurfaceName}_{i + 1}";

                    log.Info($"\nCreating zone surface: {zoneSurfaceName} (boundary {i + 1} of {nonPondBoundaries.Count})");

                    // A single-zone BlockLots, so the zone strategy and GetClosedBoundaries see
                    // only this boundary.
                    var zoneBoundaries2 = new BlockLots { ZoneBoundaries = new List<ZoneBoundaryEntry>(new[] { zoneBoundary }) };

                    // High central points are filtered to this zone's LotSetId. A null source list
                    // stays null, and the log then reports 0.
                    zoneBoundaries2.ZoneHighCentralPoints = request.BlockLots.ZoneHighCentralPoints?
                        .Where(point => point?.LotSetId == zoneBoundary.LotSetId)
                        .ToList();
                    // Limit-of-grade and adjacent lot-line lists are shared by reference with the
                    // request, not filtered per zone.
                    zoneBoundaries2.LimitOfGradeHandles = request.BlockLots.LimitOfGradeHandles;
                    zoneBoundaries2.AdjacentLotLineHandles = request.BlockLots.AdjacentLotLineHandles;

                    // Diagnostic: confirm the zone geometry handed to the zone strategy.
                    log.Info($"\nZone geometry prepared: BoundaryId: {zoneId}, " +
                        $"HighCentralPoints: {zoneBoundaries2.ZoneHighCentralPoints?.Count ?? 0}.");

                    // Every zone surface uses the same surface style as the main surface.
                    var zoneSurfaceHandle = gateway.CreateSurface(zoneSurfaceName, styles.Surface);
                    log.Info($"\nZone surface created: {!zoneSurfaceHandle.IsNull} for {zoneSurfaceName}");

                    if (zoneSurfaceHandle.IsNull)
                    {
                        log.Info($"\nSkipping zone surface {zoneSurfaceName} — creation returned null.");
                        // A skipped zone is neither paired for labels nor registered for pond
                        // targeting.
                        continue;
                    }

                    // Wire the stitched road borders in as part of this zone's build.
                    List<ZonePoint>? zoneOwnerRing = hasRoadTieIns ? ToZonePoints(zoneBoundary.Points) : null;
                    if (hasRoadTieIns)
                    {
                        log.Info($"\nSurface step: zone-road-tie-in-breaklines-start. Zone: {zoneSurfaceName}.");
                        // Null feature lines here, unlike the main pass, because zone surfaces get
                        // no roadbed lines.
                        gateway.AddRoadTieInBreaklines(zoneSurfaceHandle, request.RoadSurfaceHandles,
                            zoneOwnerRing, null, zoneBoundaries2.LimitOfGradeHandles);
                        log.Info($"\nSurface step: zone-road-tie-in-breaklines-complete. Zone: {zoneSurfaceName}.");
                    }

                    // The zone strategy receives the export name and the two flags that control
                    // high central points and COGO points.
                    gateway.RunZoneStrategy(
                        zoneSurfaceHandle,
                        zoneBoundaries2,
                        request.ExportName,
                        request.UseZoneHighCentralPoints,
                        request.AddZoneCogoPoints);

                    // Driven AFTER RunZoneStrategy — the same recompile rule as the main surface.
                    if (hasRoadTieIns)
                    {
                        log.Info($"\nSurface step: zone-road-tie-in-hide-boundary-start. Zone: {zoneSurfaceName}.");
                        gateway.AddRoadTieInHideBoundary(zoneSurfaceHandle, request.RoadSurfaceHandles,
                            zoneOwnerRing, null);
                        log.Info($"\nSurface step: zone-road-tie-in-hide-boundary-complete. Zone: {zoneSurfaceName}.");
                    }

                    // Collect the closed boundary rings of this zone for labeling.
                    var allRings = ZoneGeometryBuilder.GetClosedBoundaries(zoneBoundaries2);
                    // Recasts each ring as read-only to match the pair type used by the label
                    // inputs.
                    var boundariesForLabeling = allRings
                        .Select(r => (IReadOnlyList<ZonePoint>)r)
                        .ToList();

                    log.Info($"\nZone strategy complete for {zoneSurfaceName}; {boundariesForLabeling.Count} boundary ring(s) for labeling.");

                    // The pair is added even when no rings were found. Whether it is labelled
                    // depends on LabelZoneSurfaces.
                    zoneSurfacePairs.Add((zoneSurfaceHandle, boundariesForLabeling));

                    // Register this zone's identity so a pond/exclusion whose lineage points back
                    // to this uuid can later be cut into this surface. A duplicate uuid keeps
                    // the FIRST surface and logs a WARNING — never a throw.
                    if (!string.IsNullOrEmpty(zoneId))
                    {
                        // A duplicate uuid is still paired for labelling; only pond targeting
                        // ignores the later surface.
                        if (zoneSurfacesByZoneUuid.ContainsKey(zoneId))
                        {
                            log.Info($"\nWARNING: duplicate zone boundary uuid {zoneId} — keeping the first surface for pond targeting.");
                        }
                        else
                        {
                            zoneSurfacesByZoneUuid[zoneId] = zoneSurfaceHandle;
                        }
                    }
                }

                log.Info($"\nZone surfaces complete. Total zone pairs: {zoneSurfacePairs.Count}");
            }
            else
            {
                log.Info("\nNo zone boundaries — skipping zone surface creation.");
            }

            // Checkpoint before any hole cutting. Holes run even when no zones were built, and
            // then target the main surface.
            CadExportCancellationService.ThrowIfRequested("pond-boundary");

            // Cut pond holes from resolved ancestors, including pond-in-pond lineage.
            // A pond/exclusion with no FeatureLine in its lineage or no target surface is reported, not cut.
            var holeFailures = new List<string>();
            // Groups feed lines by target surface in first-seen order. The lookup is a linear
            // FindIndex over handle equality, so each target gets exactly one AddFeatureLineHoles
            // call.
            var feedsByTarget = new List<(SurfaceHandle Target, List<string> Feeds)>();
            // Claims are global across all targets and ignore case. A feed already taken by an
            // earlier hole is not queued again, even when the later hole resolves to a different
            // surface.
            var feedIdsClaimed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // feed uuid → first claimant label
            foreach (var pond in zonePondBoundaries)
            {
                // Builds a label such as "pond <LotSetId>" or "exclusion <LotSetId>" for the log
                // and the failure list.
                string holeLabel = (IsExclusion(pond) ? "exclusion" : "pond") + " " + pond.LotSetId;
                var holeFeedLineHandles = pond.FeatureLineHandles ?? new List<string>();
                // A hole with no feed lines is reported and never reaches target resolution.
                if (holeFeedLineHandles.Count == 0)
                {
                    ReportHoleFailure(holeFailures, log,
                        $"{holeLabel}: no FeatureLine in its boundary lineage");
                    continue;
                }

                // Walks up the lineage to a zone surface, otherwise falls back to mainSurface,
                // which may be null.
                var target = ResolvePondTargetSurface(
                    pond, allZoneBoundariesByUuid, zoneSurfacesByZoneUuid, mainSurface);
                if (target.IsNull)
                {
                    ReportHoleFailure(holeFailures, log,
                        $"{holeLabel}: no target surface to cut it into");
                    continue;
                }

                // A group is created lazily the first time a target is seen, so targets without
                // any valid hole never appear.
                int groupIndex = feedsByTarget.FindIndex(group => group.Target.Equals(target));
                if (groupIndex < 0)
                {
                    feedsByTarget.Add((target, new List<string>()));
                    groupIndex = feedsByTarget.Count - 1;
                }
                // Example: pond A with feeds f1 and f2, then exclusion B with f2 and f3. A queues
                // f1 and f2, and B queues only f3.
                foreach (var fid in holeFeedLineHandles)
                {
                    // A shared feed edge serves two holes: cut it ONCE.
                    if (!feedIdsClaimed.ContainsKey(fid))
                    {
                        feedIdsClaimed[fid] = holeLabel;
                        feedsByTarget[groupIndex].Feeds.Add(fid);
                    }
                }
                // The log lists every feed of the hole, including those skipped because another
                // hole claimed them first.
                log.Info($"\nQueued {holeLabel} hole from FeatureLine(s) {string.Join(", ", holeFeedLineHandles)}.");
            }

            foreach (var (target, feeds) in feedsByTarget)
            {
                log.Info($"\nCutting pond/exclusion hole(s) from {feeds.Count} FeatureLine(s) into target surface.");
                // Returns the feeds the gateway could not use. A null return is treated as none.
                var feedsNotInDrawing = gateway.AddFeatureLineHoles(target, feeds);
                foreach (var feedNotUsable in feedsNotInDrawing ?? new List<string>())
                {
                    // The failure is blamed on the hole that first claimed the feed. The generic
                    // label is used only if the id is not in the claim map.
                    string who = feedIdsClaimed.TryGetValue(feedNotUsable, out var claimant) ? claimant : "pond/exclusion";
                    ReportHoleFailure(holeFailures, log,
                        $"{who}: FeatureLine {feedNotUsable} is not in the drawing or was rejected as a boundary");
                }

                // Normalize breaklines after the pond-hole edit, before any further boundary edit.
                gateway.NormalizeBreaklinesBeforeBoundaries(target);
            }

            // Apply surface labels.
            var drawnLineHandles = new List<FeatureLineHandle>(request.FeatureLines ?? new List<FeatureLineHandle>());
            // The main surface may be null here. Zone pairs are passed only when LabelZoneSurfaces
            // is set; otherwise an empty list is passed.
            var labelingDocumentModel = new LabelOrchestrator.Inputs(
                mainSurface,
                drawnLineHandles,
                request.LabelZoneSurfaces ? zoneSurfacePairs : new List<(SurfaceHandle, IReadOnlyList<IReadOnlyList<ZonePoint>>)>(),
                styles,
                request.Settings);

            // Checkpoint immediately before label placement.
            CadExportCancellationService.ThrowIfRequested("surface-labels");
            log.Info("\nSurface step: labels-start.");
            LabelOrchestrator.ApplyLabels(labelingDocumentModel, gateway);
            log.Info("\nSurface step: labels-complete.");
            CadExportCancellationService.ThrowIfRequested("grading-limit-labels");

            // Spot and slope labels at the grading limits need a main surface, so a zone-only run
            // never places them.
            if (!mainSurface.IsNull && request.Settings.SurfaceElevationPoints)
            {
                // Spot elevation labels at the grading-limit vertices.
                log.Info("\nSurface step: labels-spot-grading-limit-start.");
                // Labels are placed at the limit-of-grade handles and clipped by the lot-set
                // boundary. No dedup set is passed.
                gateway.AddSpotElevationLabelsForHandles(
                    mainSurface,
                    request.BlockLots.LimitOfGradeHandles,
                    styles.SpotLabel,
                    styles.Marker,
                    request.LotSetBoundary,
                    dedup: null);
                log.Info("\nSurface step: labels-spot-grading-limit-complete.");
            }
            if (!mainSurface.IsNull && request.Settings.SurfaceSlopeLabels)
            {
                log.Info("\nSurface step: labels-slope-grading-limit-start.");
                // Same handles and boundary as the spot labels, but with the slope label style.
                gateway.AddSurfaceSlopeLabelsForHandles(
                    mainSurface,
                    request.BlockLots.LimitOfGradeHandles,
                    styles.SlopeLabel,
                    request.LotSetBoundary,
                    dedup: null);
                log.Info("\nSurface step: labels-slope-grading-limit-complete.");
            }

            // Both outcomes carry the hole failures. The zone-only result has no main surface.
            return hasRoadbeds
                ? SurfaceCreationResult.Ok(mainSurface, holeFailures)
                : SurfaceCreationResult.OkZoneOnly(holeFailures);
        }

        /// <summary>
        /// Records the failure for the result and logs it as an ERROR line.
        /// </summary>
        private static void ReportHoleFailure(List<string> holeFailures, ISurfaceLogger log, string failure)
        {
            holeFailures.Add(failure);
            log.Info($"\nERROR: hole not cut -- {failure}.");
        }

        // Top-level zones are numbered in order; a boundary whose parent zone is already named
        // gets the parent's name plus its type and a per-parent sibling counter.
        private static Dictionary<string, string> BuildZoneSurfaceNames(List<ZoneBoundaryEntry> boundaries, string baseName)
        {
            // Example with base "EG": A has no parent and type "Clay", so it becomes "EG_Clay1". B
            // has parent A and no type, so it becomes "EG_Clay1_sub1". C has parent A and type
            // "Sand", so it becomes "EG_Clay1_Sand2". D has an unknown parent, so it becomes
            // "EG_2".
            var names = new Dictionary<string, string>();
            var counterByParent = new Dictionary<string, int>();
            // The top-level counter counts every boundary whose parent is missing or not yet
            // named. A parent listed after its child is therefore treated as top level.
            int counter = 0;
            foreach (var b in boundaries)
            {
                string uuid = b.LotSetId ?? string.Empty;
                string parent = b.ParentZoneUuid;
                if (string.IsNullOrEmpty(parent) || !names.TryGetValue(parent, out var parentName))
                {
                    counter++;
                    names[uuid] = string.IsNullOrWhiteSpace(b.ZoneType)
                        ? $"{baseName}_{counter}"
                        : $"{baseName}_{b.ZoneType}{counter}";
                    continue;
                }

                // A missing key leaves sibling at 0, so the first child of a parent is numbered 1.
                counterByParent.TryGetValue(parent, out var sibling);
                sibling++;
                counterByParent[parent] = sibling;

                string typePart = string.IsNullOrWhiteSpace(b.ZoneType) ? "sub" : b.ZoneType;
                names[uuid] = $"{parentName}_{typePart}{sibling}";
            }

            return names;
        }

        // For repeated identical polygon entities keep only one representative per unique geometry.
        // This avoids duplicate zone surfaces and duplicate pond-boundary passes for the same polygon
        // while preserving distinct ponds in different parts of the lot set.
        private static List<ZoneBoundaryEntry> DeduplicateBoundaries(List<ZoneBoundaryEntry> source)
        {
            // The first entry with a given signature wins and keeps its LotSetId, type and parent.
            var unique = new List<ZoneBoundaryEntry>();
            var seenSignatures = new HashSet<string>();

            foreach (var entry in source)
            {
                // Entries that are null or have no points are dropped entirely, not kept as
                // unique.
                if (entry?.Points == null || entry.Points.Count == 0)
                {
                    continue;
                }

                // Geometry alone decides equality. Two entries with different types or uuids but
                // the same points collapse into one.
                var signature = BuildBoundarySignature(entry.Points);
                if (seenSignatures.Add(signature))
                {
                    unique.Add(entry);
                }
            }

            return unique;
        }

        /// <summary>
        /// The signature depends on vertex order. The same polygon listed from a different start
        /// vertex, or in the opposite direction, gets a different signature and is not merged.
        /// </summary>
        private static string BuildBoundarySignature(List<List<double>> points)
        {
            var sb = new StringBuilder();
            foreach (var point in points)
            {
                // Points with fewer than two coordinates add nothing to the signature.
                if (point == null || point.Count < 2)
                {
                    continue;
                }

                // Example: (1.23456, 2.0) becomes "1.2346,2,;". Coordinates closer than the fourth
                // decimal place match.
                sb.Append(Math.Round(point[0], 4)).Append(',');
                sb.Append(Math.Round(point[1], 4)).Append(',');
                if (point.Count > 2)
                {
                    // A point without a Z value ends in "," before the ";", so 2D and 3D vertices
                    // never produce the same text.
                    sb.Append(Math.Round(point[2], 4));
                }
                sb.Append(';');
            }

            return sb.ToString();
        }

        // Returns the owner ids of the manifest entries ("projectGuid|ownerGuid") that belong to this project.
        internal static HashSet<string> GetOwnedSurfaceIds(string? projectId, IEnumerable<string>? manifestEntries)
        {
            // A missing/invalid project id owns nothing.
            if (!Guid.TryParse(projectId, out var projectGuid))
            {
                // The set is empty but still compares ignoring case, the same as the normal
                // result.
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            // Normalized to the hyphenated "D" form so manifest entries written in other GUID
            // formats still compare equal.
            var projectKey = projectGuid.ToString("D");
            // Invalid entries are dropped. Owner ids from matching entries are returned in "D"
            // form, and repeats collapse in the set.
            return new HashSet<string>(
                (manifestEntries ?? Enumerable.Empty<string>())
                    .Select(entry =>
                    {
                        return TryParseSurfaceManifestEntry(entry, out var entryProjectId, out var entryOwnerId)
                            ? (ProjectId: entryProjectId!, OwnerId: entryOwnerId!)
                            : ((string ProjectId, string OwnerId)?)null;
                    })
                    .Where(entry => entry != null && entry.Value.ProjectId.Equals(projectKey, StringComparison.OrdinalIgnoreCase))
                    .Select(entry => entry!.Value.OwnerId),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: "{guid1}|guid2" parses and both parts come back in "D" form. "a|b|c", "guid" or
        /// a null entry returns false with both outputs null.
        /// </summary>
        internal static bool TryParseSurfaceManifestEntry(string? entry, out string? projectId, out string? ownerId)
        {
            var parts = (entry ?? string.Empty).Split('|');
            // Exactly one '|' is allowed, and both parts must be valid GUIDs in any format
            // Guid.TryParse accepts.
            if (parts.Length == 2 && Guid.TryParse(parts[0], out var projectGuid) && Guid.TryParse(parts[1], out var ownerGuid))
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
            // Tolerates a null BlockLots and a null list.
            return blockLots?.ZoneBoundaries != null && blockLots.ZoneBoundaries.Count > 0;
        }

        /// <summary>
        /// Null-tolerant because of entry?. A null entry is neither a pond nor an exclusion.
        /// </summary>
        private static bool IsPond(ZoneBoundaryEntry entry) =>
            string.Equals(entry?.ZoneType, "pond", StringComparison.OrdinalIgnoreCase);

        private static bool IsExclusion(ZoneBoundaryEntry entry) =>
            string.Equals(entry?.ZoneType, "exclusion", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hole types are the two kinds that are cut into surfaces rather than given their own.
        /// </summary>
        private static bool IsHoleType(ZoneBoundaryEntry entry) => IsPond(entry) || IsExclusion(entry);

        private static SurfaceHandle ResolvePondTargetSurface(
            ZoneBoundaryEntry pond,
            Dictionary<string, ZoneBoundaryEntry> entriesByUuid,
            Dictionary<string, SurfaceHandle> zoneSurfacesByUuid,
            SurfaceHandle mainSurface)
        {
            // Example: pond P1 with parent pond P0, and P0 with parent zone Z that has a surface.
            // Step 0 misses P0 and moves up, then step 1 finds Z and returns its surface.
            var parent = pond?.ParentZoneUuid;
            for (int depth = 0; depth < MaxPondAncestorWalk && !string.IsNullOrEmpty(parent); depth++)
            {
                // A parent is checked against the zone surfaces first, so the nearest zone
                // ancestor with a surface wins.
                if (zoneSurfacesByUuid.TryGetValue(parent, out var target))
                {
                    return target;
                }

                // Stops when the parent uuid is unknown or is a soil zone without a surface. Both
                // cases fall back to the main surface.
                if (!entriesByUuid.TryGetValue(parent, out var parentEntry) || !IsHoleType(parentEntry))
                {
                    break;
                }

                parent = parentEntry.ParentZoneUuid;
            }

            // Also reached when the pond has no parent at all, or after 32 steps.
            return mainSurface;
        }

        private static List<ZonePoint> ToOuterRing(IRingSource? ringSource)
        {
            var stationRing = new List<ZonePoint>();
            if (ringSource == null)
            {
                return stationRing;
            }

            // The ring source may hold several rings, for example an outer ring with islands.
            IReadOnlyList<IReadOnlyList<Point2dDto>>? rings;
            try
            {
                // Any exception from reading the rings is caught, and an empty ring is returned.
                rings = ringSource.GetRings();
            }
            catch (Exception)
            {
                // Defensive: a geometry read failure must never fail the surface creation.
                return stationRing;
            }

            // A null or empty ring list yields an empty footprint, which disables the tie-in on
            // the main surface.
            if (rings == null || rings.Count == 0)
            {
                return stationRing;
            }

            // The main polygon may carry islands; the road borders ride the outer ring
            // (largest absolute area — orientation-independent).
            var outer = rings
                .Where(r => r != null && r.Count > 2)
                .Select(r => r.Select(p => new ZonePoint(p.X, p.Y, 0)).ToList())
                .OrderByDescending(RoadBorderRingSelector.AbsoluteArea2D)
                .FirstOrDefault();
            if (outer == null)
            {
                return stationRing;
            }

            // Closes the ring by repeating the first vertex, unless the last one already equals
            // it.
            if (!outer[0].Equals(outer[outer.Count - 1]))
            {
                outer.Add(outer[0]);
            }

            return outer;
        }

        /// <summary>
        /// Converts a zone's raw coordinate lists into a closed ring. A missing Z becomes 0, and
        /// entries with fewer than two values are skipped.
        /// </summary>
        private static List<ZonePoint> ToZonePoints(List<List<double>>? points)
        {
            var ring = new List<ZonePoint>();
            if (points == null)
            {
                return ring;
            }

            foreach (var point in points)
            {
                if (point != null && point.Count >= 2)
                {
                    ring.Add(new ZonePoint(point[0], point[1], point.Count > 2 ? point[2] : 0));
                }
            }

            // An empty result stays empty instead of being closed. A single valid point already
            // counts as closed.
            if (ring.Count > 0 && !ring[0].Equals(ring[ring.Count - 1]))
            {
                ring.Add(ring[0]);
            }

            return ring;
        }
    }
}
