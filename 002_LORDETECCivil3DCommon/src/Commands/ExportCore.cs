/*
 * Runs one export of a block of lots into the CAD drawing and then checks what it produced. Run
 * first validates the lots' identity and zone data. It then walks a fixed sequence: focus the
 * window, get the shared site, delete the artifacts recorded for this export's UUID, generate
 * curbs, optional setbacks, swales, drainage points, lot and wall labels, build the surface, then
 * select and zoom. Generated feature lines build up in one list that feeds the surface step.
 * BuildVerification then recounts what the input implies and compares it with the handles still
 * resident in the drawing, and the outcome, a cancellation or an exception becomes an
 * ExportResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Commands
{
    public sealed class ExportCore
    {
        /// <summary>
        /// Every export asks the site provider for this same name, so all exports share one site
        /// rather than getting one per UUID.
        /// </summary>
        private const string SiteName = "lordetec_Site";

        private readonly IExportCadGateway _cad;
        private readonly IEditorOutput _editor;
        private readonly ISiteProvider _siteProvider;
        private readonly IZoneStateProvider _zoneState;
        private readonly IGradingStateProvider _gradingState;
        private readonly IJsonMetadataReader _jsonMetadata;
        private readonly IExportCleanupService _cleanup;
        private readonly ICurbService _curbs;
        private readonly ISetbackService _setbacks;
        private readonly ISwaleService _swales;
        private readonly IDrainageService _drainage;
        private readonly ILotLabelService _lotLabels;
        private readonly IWallLabelService _wallLabels;
        private readonly ISurfaceService _surface;
        /// <summary>
        /// Receives the event name "ExportToCadTrace" and a dictionary of step details, but only
        /// while the CFB_E2E_CAD_EXPORT_TRACE environment variable is exactly "1"; null means no
        /// progress events.
        /// </summary>
        private readonly Action<string, Dictionary<string, object>> _traceProgress;

        // Optional: when not supplied, the visual check and the QA report are skipped.
        private readonly IExportVisualCheckService _visualCheck;
        private readonly IExportQaReportService _qaReport;
        /// <summary>
        /// When null, Checkpoint only traces and never throws, so the export cannot be cancelled
        /// between steps.
        /// </summary>
        private readonly IExportCancellationSignal _cancellation;

        /// <summary>
        /// The fourteen collaborators before traceProgress are required and throw
        /// ArgumentNullException when null. The four trailing ones may stay null, because every use
        /// of them is null-conditional.
        /// </summary>
        internal ExportCore(
            IExportCadGateway cad,
            IEditorOutput editor,
            ISiteProvider siteProvider,
            IZoneStateProvider zoneState,
            IGradingStateProvider gradingState,
            IJsonMetadataReader jsonMetadata,
            IExportCleanupService cleanup,
            ICurbService curbs,
            ISetbackService setbacks,
            ISwaleService swales,
            IDrainageService drainage,
            ILotLabelService lotLabels,
            IWallLabelService wallLabels,
            ISurfaceService surface,
            Action<string, Dictionary<string, object>> traceProgress = null,
            IExportVisualCheckService visualCheck = null,
            IExportQaReportService qaReport = null,
            IExportCancellationSignal cancellation = null)
        {
            _cad        = cad          ?? throw new ArgumentNullException(nameof(cad));
            _editor     = editor       ?? throw new ArgumentNullException(nameof(editor));
            _siteProvider = siteProvider ?? throw new ArgumentNullException(nameof(siteProvider));
            _zoneState  = zoneState    ?? throw new ArgumentNullException(nameof(zoneState));
            _gradingState = gradingState ?? throw new ArgumentNullException(nameof(gradingState));
            _jsonMetadata = jsonMetadata ?? throw new ArgumentNullException(nameof(jsonMetadata));
            _cleanup    = cleanup      ?? throw new ArgumentNullException(nameof(cleanup));
            _curbs      = curbs        ?? throw new ArgumentNullException(nameof(curbs));
            _setbacks   = setbacks     ?? throw new ArgumentNullException(nameof(setbacks));
            _swales     = swales       ?? throw new ArgumentNullException(nameof(swales));
            _drainage   = drainage     ?? throw new ArgumentNullException(nameof(drainage));
            _lotLabels  = lotLabels    ?? throw new ArgumentNullException(nameof(lotLabels));
            _wallLabels = wallLabels   ?? throw new ArgumentNullException(nameof(wallLabels));
            _surface    = surface      ?? throw new ArgumentNullException(nameof(surface));
            _traceProgress = traceProgress;
            _visualCheck  = visualCheck;
            _qaReport     = qaReport;
            _cancellation = cancellation;
        }

        /// <summary>
        /// Returns ValidationFailed without touching the drawing when the input is unusable.
        /// Otherwise it runs the steps in order and returns Succeeded, Failed (artifact mismatch or
        /// exception) or Cancelled. The caller's featureLines list is extended in place with every
        /// generated curb, setback and swale line.
        /// </summary>
        public ExportResult Run(List<FeatureLineHandle> featureLines, BlockLots blockLots)
        {
            if (blockLots == null)
            {
                _editor.WriteMessage("\nBlock lots not provided. Export skipped.");
                return ExportResult.ValidationFailed("missing_block_lots", "Block lots not provided.");
            }
            // The export UUID must appear, compared case-insensitively, in the project's list of
            // active export ids. A UUID of "AB" matches an entry "ab", but an empty or missing
            // inventory always fails.
            if (string.IsNullOrWhiteSpace(blockLots.Uuid)
                || string.IsNullOrWhiteSpace(blockLots.ProjectId)
                || blockLots.ActiveProjectExportIds == null
                || !blockLots.ActiveProjectExportIds.Contains(blockLots.Uuid, StringComparer.OrdinalIgnoreCase))
            {
                _editor.WriteMessage("\nCAD export identity is incomplete. Refresh the project and try again.");
                return ExportResult.ValidationFailed(
                    "invalid_export_identity",
                    "Project ID, export UUID, and active project export inventory must agree.");
            }

            // Zone boundaries are always written back onto blockLots, even as an empty result.
            // High central points are written back only when zone data was detected, so any
            // existing value is kept otherwise.
            var zoneDataDetected = LotZoneBoundaryExtractor.HasElementsZoneData(blockLots);
            var zoneBoundaries = LotZoneBoundaryExtractor.ExtractZoneBoundaries(blockLots);
            var zoneHighCentralPoints = LotZoneBoundaryExtractor.ExtractZoneHighCentralPoints(blockLots);
            blockLots.ZoneBoundaries = zoneBoundaries;
            if (zoneDataDetected)
            {
                blockLots.ZoneHighCentralPoints = zoneHighCentralPoints;
            }

            var hasFeatureLines = featureLines != null && featureLines.Count > 0;
            // Zone boundaries alone are enough to proceed without supplied feature lines, since
            // later steps can work from zone data.
            var hasZoneData = blockLots.ZoneBoundaries != null && blockLots.ZoneBoundaries.Count > 0;

            if (!hasFeatureLines && !hasZoneData)
            {
                _editor.WriteMessage("\nNo existing feature lines provided and no zone data found. Export skipped.");
                return ExportResult.ValidationFailed("missing_feature_lines", "No existing feature lines or zone data provided.");
            }

            // When feature lines are supplied, stored zone walls are discarded. CountWalls later
            // sees an empty store, so the expected wall-label count then comes only from lot
            // walls.
            if (hasFeatureLines && blockLots.ZoneWallStore != null && blockLots.ZoneWallStore.Count > 0)
            {
                blockLots.ZoneWallStore = new List<ZoneWall>();
            }

            featureLines ??= new List<FeatureLineHandle>();
            // Snapshot taken before generated lines are appended. The graded_feature_lines check
            // therefore covers only what the caller passed in.
            var suppliedFeatureLines = featureLines.ToList();

            try
            {
                // The export UUID serves as the key for every service call below, for cleanup and
                // for the zone surface lookup, so reruns of the same UUID find and replace their
                // earlier artifacts.
                string exportName = blockLots.Uuid;
                // Taken before any drawing change, so VerifyAfterExport has a true before-state to
                // compare with.
                _visualCheck?.CaptureBeforeExport(exportName, blockLots);
                Checkpoint(exportName, "focus-civil3d-start", featureLines, blockLots);
                _cad.FocusActiveCivil3DWindow();
                Checkpoint(exportName, "focus-civil3d-complete", featureLines, blockLots);

                // 1. Get or create site
                Checkpoint(exportName, "site-start", featureLines, blockLots);
                var site = _siteProvider.GetOrCreateSite(SiteName);
                Checkpoint(exportName, "site-complete", featureLines, blockLots);

                // 2. Clean up old artifacts
                Checkpoint(exportName, "cleanup-start", featureLines, blockLots);
                // Zone feature lines and COGO points are deleted before the zone state for this
                // export is cleared, because the deletes read the handles that the clear removes.
                _cleanup.DeleteFeatureLines(exportName, _zoneState.ZoneFeatureLines);
                _cleanup.DeleteCogoPoints(exportName, _zoneState.ZoneCogoPoints);
                _zoneState.ClearZoneState(exportName);

                // Setback, swale and curb feature lines and the setback and wall labels from a
                // prior run of this export are deleted so regeneration does not duplicate them.
                // Drainage points are cleared through the grading state instead.
                _cleanup.DeleteFeatureLines(exportName, _gradingState.SetbackFeatureLines);
                _cleanup.DeleteLabels(exportName, _gradingState.SetbackLabels);
                _cleanup.DeleteFeatureLines(exportName, _gradingState.SwalesFeatureLines);
                _cleanup.DeleteLabels(exportName, _gradingState.WallLabels);
                _cleanup.DeleteFeatureLines(exportName, _gradingState.CurbFeatureLines);
                _gradingState.ClearDrainagePoints();
                Checkpoint(exportName, "cleanup-complete", featureLines, blockLots);

                // 3. Generate curbs
                Checkpoint(exportName, "curbs-start", featureLines, blockLots);

                // Read selected surface id(s) from .json
                IReadOnlyList<CadEntityHandle> selectedSurfaceObjectIds = _jsonMetadata.GetSelectedSurfaceObjectIds();
                // A missing selection only produces a message; the null or empty list is still
                // passed to the surface step below.
                if (selectedSurfaceObjectIds == null || selectedSurfaceObjectIds.Count == 0)
                {
                    _editor.WriteMessage("\n[ExportManager] No road surface selected for this project — road tie-in skipped.");
                }

                var curbLines = _curbs.GenerateCurbsFeatureLines(exportName, blockLots, site);
                // Curb lines join the shared list that the later surface step consumes.
                featureLines.AddRange(curbLines);
                Checkpoint(exportName, "curbs-complete", featureLines, blockLots);

                // Missing settings fall back to a default ExportSettings, so every later flag
                // check reads that default's values.
                var settings = blockLots.ExportSettings ?? new ExportSettings();

                // 4. Setback feature lines
                IReadOnlyList<FeatureLineHandle> setbackLines = null;
                // Only when SetbacksIn2d is on; otherwise setbackLines stays null. The QA report
                // and verification both read that null as "setbacks not generated".
                if (settings.SetbacksIn2d)
                {
                    Checkpoint(exportName, "setbacks-start", featureLines, blockLots);
                    setbackLines = _setbacks.GenerateSetbackFeatureLines(exportName, blockLots, site);
                    featureLines.AddRange(setbackLines);
                    Checkpoint(exportName, "setbacks-complete", featureLines, blockLots);
                }

                // 5. Swale feature lines
                Checkpoint(exportName, "swales-start", featureLines, blockLots);
                var swaleLines = _swales.GenerateSwaleFeatureLines(exportName, blockLots, site);
                featureLines.AddRange(swaleLines);
                Checkpoint(exportName, "swales-complete", featureLines, blockLots);

                // 6. Drainage points
                Checkpoint(exportName, "drainage-start", featureLines, blockLots);
                // The returned count is compared against the lots' drainage checks only when
                // drainage labels are enabled.
                int drainageObjectCount = _drainage.SaveDrainagePoints(exportName, blockLots);
                Checkpoint(exportName, "drainage-complete", featureLines, blockLots);

                // 7. Lot/Wall labels
                var lotLabelOptions = BuildLotLabelOptions(settings);
                var wallLabelTypes = BuildWallLabelTypes(settings);

                Checkpoint(exportName, "lot-labels-start", featureLines, blockLots);
                var lotLabelIds = _lotLabels.PlaceLotLabels(exportName, blockLots, lotLabelOptions);
                Checkpoint(exportName, "lot-labels-complete", featureLines, blockLots);

                IReadOnlyList<CadEntityHandle> wallLabelIds = null;
                // With no wall label type selected the wall label service is never called and
                // wallLabelIds stays null.
                if (wallLabelTypes != WallLabelTypes.None)
                {
                    Checkpoint(exportName, "wall-labels-start", featureLines, blockLots);
                    wallLabelIds = _wallLabels.PlaceWallLabels(exportName, blockLots, lotLabelOptions, wallLabelTypes);
                    Checkpoint(exportName, "wall-labels-complete", featureLines, blockLots);
                }

                // 8. Create surface & apply labels
                var hasFeatureLinesForSurface = featureLines.Count > 0;
                Checkpoint(exportName, "surface-start", featureLines, blockLots);
                var surfaceId = _surface.CreateSurfaceAndApplyLabels(
                    exportName, featureLines, blockLots, site, selectedSurfaceObjectIds);
                // A null surface handle is reported only when lines were available to build it.
                // Verification still records the missing surface as a failure.
                if (hasFeatureLinesForSurface && surfaceId.IsNull)
                {
                    // Don't silently log success.
                    _editor.WriteMessage("\n[ExportManager] Surface creation failed.");
                }
                Checkpoint(exportName, "surface-complete", featureLines, blockLots);

                // 9. Select the drawn feature lines and zoom to them for visual confirmation.
                TraceExportStep(exportName, "select-zoom-start", featureLines, blockLots);
                var selectionFeatureLines = new List<FeatureLineHandle>(featureLines);
                // The main surface handle is added even when it is null. Zone surfaces recorded
                // for this export, if any, join the zoom set.
                var zoomObjectIds = new List<CadEntityHandle> { surfaceId };
                if (_zoneState.ZoneSurfaces.TryGetValue(exportName, out var zoneSurfaceIds))
                {
                    zoomObjectIds.AddRange(zoneSurfaceIds);
                }
                // The success flag is ignored; when no zone points exist both extents are null and
                // are passed on as such.
                TryComputeZoneBoundaryExtents(blockLots, out var zoneBoundaryMin, out var zoneBoundaryMax);
                _cad.SelectAndZoomFeatureLines(
                    selectionFeatureLines, blockLots.LimitOfGradeHandles,
                    zoomObjectIds, zoneBoundaryMin, zoneBoundaryMax);
                TraceExportStep(exportName, "select-zoom-complete", featureLines, blockLots);

                // Surveyor visual check: compare the before-snapshot to the
                // post-export state.
                _visualCheck?.VerifyAfterExport(exportName, blockLots, surfaceId, hasFeatureLinesForSurface);

                // Surveyor-facing QA report.
                _qaReport?.WriteReport(new ExportQaRequest(
                    exportName,
                    blockLots,
                    lotLabelOptions,
                    setbackLines != null,
                    wallLabelIds != null && lotLabelOptions.HasFlag(LotLabelOptions.ShowWallPlaced),
                    curbLines,
                    setbackLines,
                    swaleLines,
                    lotLabelIds,
                    wallLabelIds,
                    surfaceId));

                var verification = BuildVerification(
                    suppliedFeatureLines,
                    curbLines,
                    setbackLines,
                    swaleLines,
                    lotLabelIds,
                    wallLabelIds,
                    drainageObjectCount,
                    surfaceId,
                    blockLots,
                    hasFeatureLinesForSurface);
                // A category fails only when applicable and its counts differ in either direction.
                // For example expected 4 and actual 5 fails just as 4 and 3 does. Non-applicable
                // categories never fail.
                var missingArtifacts = verification.Categories
                    .Where(category => category.Applicable && category.Expected != category.Actual)
                    .ToList();
                if (missingArtifacts.Count > 0)
                {
                    // One clause per failing category, for example "generated_curbs expected=3
                    // actual=2; lot_labels expected=10 actual=9".
                    var failureMessage =
                        "Export completed with missing or invalid CAD artifacts: " +
                        string.Join("; ", missingArtifacts.Select(category =>
                            $"{category.Name} expected={category.Expected} actual={category.Actual}"));
                    _editor.WriteMessage("\n[ExportManager] " + failureMessage);
                    return ExportResult.Failed(
                        "cad_artifact_verification_failed",
                        failureMessage,
                        "verification",
                        null,
                        new CadExportVerification("failed", "cad_artifact_verification_failed", failureMessage, verification.Categories));
                }

                return ExportResult.Succeeded(verification);
            }
            catch (ExportCancelledException ex)
            {
                _editor.WriteMessage($"\n[ExportManager] Export cancelled at {ex.Stage}.");
                return ExportResult.Cancelled(ex.Stage);
            }
            catch (System.Exception ex)
            {
                _editor.WriteMessage("\n[ExportManager] ExportToCAD failed: " + ex.Message);
                return ExportResult.Failed(ex.GetType().Name, ex.Message, "export_to_cad", ex);
            }
        }

        /// <summary>
        /// Maps each enabled setting to one flag. For example LotType and WallLabels on gives
        /// ShowType | ShowWallPlaced; all off gives None.
        /// </summary>
        private static LotLabelOptions BuildLotLabelOptions(ExportSettings s)
        {
            var o = LotLabelOptions.None;
            if (s.LotType) o |= LotLabelOptions.ShowType;
            if (s.FinishedFloor) o |= LotLabelOptions.ShowFinishedFloor;
            if (s.PadLabels) o |= LotLabelOptions.ShowPad;
            if (s.WallLabels) o |= LotLabelOptions.ShowWallPlaced;
            return o;
        }

        /// <summary>
        /// Each of the six retaining and stem settings adds one flag. With RetainingTopOfWall and
        /// StemWallType on, the result is RetainingTow | StemWallType. None means the wall label
        /// step is skipped.
        /// </summary>
        private static WallLabelTypes BuildWallLabelTypes(ExportSettings s)
        {
            var t = WallLabelTypes.None;
            if (s.RetainingBottomOfWall) t |= WallLabelTypes.RetainingBow;
            if (s.RetainingTopOfWall) t |= WallLabelTypes.RetainingTow;
            if (s.RetainingWallType) t |= WallLabelTypes.RetainingWallType;
            if (s.StemBottomOfWall) t |= WallLabelTypes.StemBow;
            if (s.StemTopOfWall) t |= WallLabelTypes.StemTow;
            if (s.StemWallType) t |= WallLabelTypes.StemWallType;
            return t;
        }

        /// <summary>
        /// Computes the axis-aligned bounding box of every zone boundary point. For example points
        /// (0, 0), (10, 5, 2) and (-3, 8) give min (-3, 0, 0) and max (10, 8, 2). Returns false
        /// with both extents null when no usable point exists.
        /// </summary>
        private static bool TryComputeZoneBoundaryExtents(BlockLots blockLots, out ZonePoint min, out ZonePoint max)
        {
            var minX = 0d; var minY = 0d; var minZ = 0d;
            var maxX = 0d; var maxY = 0d; var maxZ = 0d;
            var any = false;

            void Apply(double x, double y, double z)
            {
                // The first point seeds both extents. Without this the zero starting values would
                // wrongly stay in the box, for instance keeping minX at 0 when every x is
                // positive.
                if (!any)
                {
                    minX = maxX = x; minY = maxY = y; minZ = maxZ = z;
                    any = true;
                    return;
                }
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);
                minZ = Math.Min(minZ, z);
                maxZ = Math.Max(maxZ, z);
            }

            foreach (var entry in blockLots.ZoneBoundaries ?? new List<ZoneBoundaryEntry>())
            {
                foreach (var p in entry?.Points ?? new List<List<double>>())
                {
                    // Points with fewer than two coordinates are skipped. A missing z counts as 0,
                    // so two-dimensional points pull the z range toward zero.
                    if (p == null || p.Count < 2) continue;
                    Apply(p[0], p[1], p.Count > 2 ? p[2] : 0);
                }
            }

            min = any ? new ZonePoint(minX, minY, minZ) : null;
            max = any ? new ZonePoint(maxX, maxY, maxZ) : null;
            return any;
        }

        /// <summary>
        /// Expected counts are derived again from blockLots rather than taken from the services, so
        /// a service that creates fewer objects than the input implies shows up as a mismatch.
        /// Actual counts come from handles the gateway still reports as resident.
        /// </summary>
        private CadExportVerification BuildVerification(
            IReadOnlyList<FeatureLineHandle> suppliedFeatureLines,
            IReadOnlyList<FeatureLineHandle> generatedCurbs,
            IReadOnlyList<FeatureLineHandle> setbackLines,
            IReadOnlyList<FeatureLineHandle> swaleLines,
            IReadOnlyList<CadEntityHandle> lotLabelIds,
            IReadOnlyList<CadEntityHandle> wallLabelIds,
            int drainageObjectCount,
            CadEntityHandle surfaceId,
            BlockLots blockLots,
            bool expectMainSurface)
        {
            var expectedCurbRuns = CountCurbRuns(blockLots);
            var expectedSetbackRuns = CountSetbackRuns(blockLots);
            var expectedSwaleRuns = CountSwaleFeatureLines(blockLots);
            var wallLabelTypes = BuildWallLabelTypes(blockLots.ExportSettings ?? new ExportSettings());
            var expectedWallLabels = CountWalls(blockLots, wallLabelTypes);
            // Nine categories in a fixed order. Supplied feature lines are always applicable; the
            // others depend on settings or on the input containing something to draw.
            var categories = new List<CadExportCategory>
            {
                VerifyFeatureLines("graded_feature_lines", true, suppliedFeatureLines?.Count ?? 0, suppliedFeatureLines),
                VerifyFeatureLines("generated_curbs", expectedCurbRuns > 0, expectedCurbRuns, generatedCurbs),
                VerifyFeatureLines(
                    "setback_feature_lines",
                    blockLots.ExportSettings?.SetbacksIn2d == true,
                    expectedSetbackRuns,
                    setbackLines),
                VerifyFeatureLines("swale_feature_lines", expectedSwaleRuns > 0, expectedSwaleRuns, swaleLines),
                VerifyEntities(
                    "lot_labels",
                    expectMainSurface && BuildLotLabelOptions(blockLots.ExportSettings ?? new ExportSettings()) != LotLabelOptions.None,
                    blockLots.Lots?.Count ?? 0,
                    lotLabelIds),
                VerifyEntities("wall_labels", expectedWallLabels > 0, expectedWallLabels, wallLabelIds),
                VerifyCount("drainage_objects", blockLots.ExportSettings?.DrainageLabels == true, blockLots.DrainageCheck?.Count ?? 0, drainageObjectCount),
                VerifyZoneArtifacts(blockLots),
                VerifySurface(surfaceId, expectMainSurface)
            };
            return new CadExportVerification("succeeded", null, null, categories);
        }

        /// <summary>
        /// Counts only handles the gateway reports as resident, so handles that were returned but
        /// no longer exist in the drawing count as missing. When not applicable, expected is forced
        /// to 0 while the resident handles are still listed.
        /// </summary>
        private CadExportCategory VerifyFeatureLines(
            string name,
            bool applicable,
            int expected,
            IReadOnlyList<FeatureLineHandle> handles)
        {
            var effectiveExpected = applicable ? expected : 0;
            var resident = (handles ?? new List<FeatureLineHandle>())
                .Where(_cad.IsResident)
                .Select(HandleText)
                .ToList();
            return new CadExportCategory(
                name,
                applicable,
                effectiveExpected,
                resident.Count,
                resident,
                Missing(name, effectiveExpected, resident.Count),
                true);
        }

        /// <summary>
        /// When no main surface is expected the category is inapplicable with zero counts.
        /// Otherwise exactly one resident surface is required, and a missing one is listed by the
        /// category name itself.
        /// </summary>
        private CadExportCategory VerifySurface(CadEntityHandle surfaceId, bool expectMainSurface)
        {
            if (!expectMainSurface)
            {
                return new CadExportCategory("created_surface", false, 0, 0, new List<string>(), new List<string>(), true);
            }
            var resident = _cad.IsResident(surfaceId);
            return new CadExportCategory(
                "created_surface",
                true,
                1,
                resident ? 1 : 0,
                resident ? new List<string> { HandleText(surfaceId) } : new List<string>(),
                resident ? new List<string>() : new List<string> { "created_surface" },
                true);
        }

        /// <summary>
        /// Same residency counting as VerifyFeatureLines, applied to plain entity handles such as
        /// labels and zone surfaces.
        /// </summary>
        private CadExportCategory VerifyEntities(
            string name,
            bool applicable,
            int expected,
            IReadOnlyList<CadEntityHandle> handles)
        {
            var effectiveExpected = applicable ? expected : 0;
            var resident = (handles ?? new List<CadEntityHandle>())
                .Where(_cad.IsResident)
                .Select(HandleText)
                .ToList();
            return new CadExportCategory(
                name,
                applicable,
                effectiveExpected,
                resident.Count,
                resident,
                Missing(name, effectiveExpected, resident.Count),
                true);
        }

        /// <summary>
        /// The actual value is the count returned by the service, since no handles are available to
        /// check for residency, so the handle list stays empty.
        /// </summary>
        private static CadExportCategory VerifyCount(string name, bool applicable, int expected, int actual)
        {
            var effectiveExpected = applicable ? expected : 0;
            return new CadExportCategory(name, applicable, effectiveExpected, actual, new List<string>(), Missing(name, effectiveExpected, actual), false);
        }

        private static bool IsPondBoundary(ZoneBoundaryEntry entry) =>
            string.Equals(entry?.ZoneType, "pond", StringComparison.OrdinalIgnoreCase);

        private static bool IsExclusionBoundary(ZoneBoundaryEntry entry) =>
            string.Equals(entry?.ZoneType, "exclusion", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Expected runs are all zone boundaries except pond and exclusion ones, compared
        /// case-insensitively. For example entries of type "Pond", "grass" and "grass" expect 2.
        /// </summary>
        private CadExportCategory VerifyZoneArtifacts(BlockLots blockLots)
        {
            // Pond and exclusion boundaries are not expected to produce
            // standalone zone artifacts.
            var expectedZoneRuns = blockLots.ZoneBoundaries?.Count(entry =>
                !IsPondBoundary(entry) &&
                !IsExclusionBoundary(entry)) ?? 0;

            // The actual side reads the zone surfaces recorded under this UUID, the same key Run
            // used as exportName; with no entry the actual count is 0.
            var zoneLines = _zoneState.ZoneSurfaces.TryGetValue(blockLots.Uuid, out var ids)
                ? ids
                : new List<CadEntityHandle>();
            return VerifyEntities("zone_boundary_feature_lines", expectedZoneRuns > 0, expectedZoneRuns, zoneLines);
        }

        /// <summary>
        /// Lists one indexed placeholder per shortfall. For expected 3 and actual 1 this gives
        /// name[1] and name[2]; when actual meets or exceeds expected the list is empty.
        /// </summary>
        private static List<string> Missing(string name, int expected, int actual)
        {
            var missing = new List<string>();
            for (var index = actual; index < expected; index++)
            {
                missing.Add(name + "[" + index + "]");
            }
            return missing;
        }

        /// <summary>
        /// A handle whose Tag is null shows as an empty string in the resident list.
        /// </summary>
        private static string HandleText(FeatureLineHandle handle) =>
            handle.Tag?.ToString() ?? string.Empty;

        private static string HandleText(CadEntityHandle handle) =>
            handle.Tag?.ToString() ?? string.Empty;

        /// <summary>
        /// Sums the runs that CurbGeometryCore splits each lot's road boundary segments into; a
        /// null lot list gives 0.
        /// </summary>
        private static int CountCurbRuns(BlockLots blockLots) =>
            blockLots?.Lots?.Sum(lot => CurbGeometryCore.SplitIntoRuns(lot?.Elements?.RoadBoundarySegments).Count) ?? 0;

        /// <summary>
        /// Per lot, segmented setbacks count as their split runs. Lines with no segments count as
        /// one run, and a lot with neither counts as 0. For example two lots, one with segments
        /// splitting into 2 runs and one with only lines, give 3.
        /// </summary>
        private static int CountSetbackRuns(BlockLots blockLots) =>
            blockLots?.Lots?.Sum(lot =>
            {
                var segments = lot?.Elements?.SetbackSegments;
                if ((segments?.Count ?? 0) > 0)
                    return SetbackGeometryCore.SplitIntoRuns(segments).Count;
                return lot?.Elements?.SetbackLines?.Count > 0 ? 1 : 0;
            }) ?? 0;

        /// <summary>
        /// Each swale contributes as many lines as SwaleFeatureLinePaths generates for it, summed
        /// over all lots.
        /// </summary>
        private static int CountSwaleFeatureLines(BlockLots blockLots) =>
            blockLots?.Lots?.Sum(lot => lot?.Elements?.Swales?.Sum(swale => SwaleFeatureLinePaths.Generate(swale).Count) ?? 0) ?? 0;

        /// <summary>
        /// Counts lot walls that have at least one point and a type the domain renders for the
        /// chosen label types, plus non-empty wall segments of renderable zone walls. For example 2
        /// renderable lot walls and one zone wall with 3 non-empty segments give 5.
        /// </summary>
        private static int CountWalls(BlockLots blockLots, WallLabelTypes types)
        {
            var domain = new WallLabelDomain();
            var lotWalls = blockLots?.Lots?.Sum(lot => lot?.Elements?.Wall?.Count(wall =>
                wall?.Points?.Count > 0 && domain.ShouldRenderWall(wall.Type, types)) ?? 0) ?? 0;
            var zoneWalls = blockLots?.ZoneWallStore?.Sum(zone => domain.ShouldRenderWall(zone?.WallType, types)
                ? zone?.Geometry?.WallSegments?.Count(segment => segment?.Count > 0) ?? 0
                : 0) ?? 0;
            return lotWalls + zoneWalls;
        }

        /// <summary>
        /// Every numbered step is bracketed by these calls. A cancellation request is therefore
        /// noticed only at a step boundary, after the trace line for that step is written.
        /// </summary>
        private void Checkpoint(
            string exportName,
            string step,
            IReadOnlyCollection<FeatureLineHandle> featureLines,
            BlockLots blockLots)
        {
            TraceExportStep(exportName, step, featureLines, blockLots);
            _cancellation?.ThrowIfRequested(step);
        }

        private void TraceExportStep(
            string exportName,
            string step,
            IReadOnlyCollection<FeatureLineHandle> featureLines,
            BlockLots blockLots)
        {
            // Missing names show as "unknown" and missing counts as 0, so tracing works even for
            // partly filled input.
            var message =
                $"\n[ExportManager][trace] {step} export={exportName ?? "unknown"} " +
                $"lotSet={blockLots?.LotSetId ?? "unknown"} " +
                $"lots={blockLots?.Lots?.Count ?? 0} " +
                $"featureLines={featureLines?.Count ?? 0}";
            // The logger always receives the message, with the leading newline trimmed off.
            WebView2InitLogger.Instance.LogMessage(message.Trim());

            // The editor message and the progress event happen only when the variable equals "1"
            // exactly; any other value, or none, returns here.
            if (Environment.GetEnvironmentVariable("CFB_E2E_CAD_EXPORT_TRACE") != "1")
                return;

            _editor.WriteMessage(message);
            _traceProgress?.Invoke(
                "ExportToCadTrace",
                new Dictionary<string, object>
                {
                    ["step"] = step,
                    ["exportName"] = exportName ?? "unknown",
                    ["blockLotsUuid"] = blockLots?.Uuid,
                    ["lotSetId"] = blockLots?.LotSetId,
                    ["exportSessionId"] = blockLots?.ExportSessionId,
                    ["lotCount"] = blockLots?.Lots?.Count ?? 0,
                    ["featureLineCount"] = featureLines?.Count ?? 0
                });
        }
    }
}
