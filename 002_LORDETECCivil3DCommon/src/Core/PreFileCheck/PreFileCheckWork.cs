/*
 * Run opens a cancellation scope and a telemetry scope, loads the selected layers' elements
 * through the initialization service, and hands them to ProcessBlockLotElements, which does the
 * whole check. Processing splits the geometry, builds and prunes the graph, and gathers surfaces,
 * open ends and overlaps into one context inside a transaction. Each registered rule then adds its
 * defects to one shared list. Earlier dismissals are applied by key before the result, its summary
 * and the graph are stored and sent out. Cancellation is polled between stages, and a cancelled
 * run returns before any result is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Core;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Telemetry;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// The LORDETEC_PRE_FILE_CHECK job: wraps every selected layer, splits everything against
    /// everything, builds the whole-file graph, runs <see cref="PreFileCheckRuleRegistry.Rules"/>
    /// in order, keeps the result for the drawing (<see cref="PreFileCheckSessionStore"/> and the
    /// drawing's JSON metadata the gate reads), and hands report and graph to the wizard page.
    /// </summary>
    public class PreFileCheckWork : GradingFeaturesLinesWorkBase
    {
        /// <summary>
        /// The stage name is written into the graph visualization data.
        /// </summary>
        private const string Stage = "pre-file-check";
        private readonly BlockLotElementsInitializationService _initializationService;

        /// <summary>
        /// Set only at the end of a full ProcessBlockLotElements pass; a cancelled or failed run
        /// leaves its previous value.
        /// </summary>
        public PreFileCheckResult Result { get; private set; }

        public PreFileCheckWork(Document document, List<SettingModel> settings) : base(document, settings)
        {
            _initializationService = new BlockLotElementsInitializationService(document.Editor, document, new ProgressReportingService());
        }

        /// <summary>
        /// Run only forwards to the base-class entry point.
        /// </summary>
        public void Run() => RunGradingFeatureLinesOperations();

        public override void RunGradingFeatureLinesOperations()
        {
            // Both scopes close when the run ends, including on an exception or an early return.
            using (ChecksCancellation.BeginRun(_document, global::LORDETEC.Civil3D.Common.Commands.Standalone.PreFileCheck.PreFileCheckCommand.Parameter))
            using (var runTelemetry = new PluginWorkflowTelemetryScope("run_pre_file_check", _document?.Name, () => PluginTelemetryContextFactory.Create(_document)))
            {
                // The captured endpoint index is reset before anything runs, so the run starts
                // with nothing captured.
                global::Utils.FeatureLine.FullyEnclosedEndpointIndex.ResetCaptured();
                // BeginRun is paired with EndRun in the finally block, so the tracker is closed on
                // every path, including the early return below.
                PreFileCheckLiveTracker.BeginRun();
                try
                {
                    SetProjectNameInFileOperations();
                    // Null selected layers become an empty dictionary; the fourth returned value
                    // is not used.
                    var (elements, objects, surfaces, _) = _initializationService.InitializeBlockLotElementsWithAttributes(
                        _selectedLayers ?? new Dictionary<string, List<LayerModel>>(),
                        Attributes,
                        _resetMetadata,
                        _siteManager,
                        _layerTableModel);
                    // Null elements or a cancellation ends the run quietly; neither Complete nor
                    // Cancel is called on the telemetry scope.
                    if (elements == null || ChecksCancellation.IsCancellationRequested())
                    {
                        return;
                    }

                    // These base fields are set before processing because ResolveSurfaces reads
                    // _initializationSurfaces.
                    _blockLotObjectsDict = objects;
                    _initializationSurfaces = surfaces;
                    // This override does not use the processor or the site model, so nulls are
                    // passed.
                    ProcessBlockLotElements(ref elements, null, null);
                    _blockLotElementsProcessed = elements;
                    // ProcessBlockLotElements returns early on cancellation without throwing, so
                    // the flag is checked again here to choose between Cancel and Complete.
                    if (ChecksCancellation.IsCancellationRequested()) runTelemetry.Cancel("run_pre_file_check", "Pre file check cancelled.");
                    else runTelemetry.Complete();
                }
                catch (Exception ex)
                {
                    // The failure is recorded and then rethrown unchanged to the caller.
                    runTelemetry.Fail(ex, "run_pre_file_check");
                    throw;
                }
                finally
                {
                    PreFileCheckLiveTracker.EndRun();
                }
            }
        }

        public override void ProcessBlockLotElements(ref BlockLotElements blockLotElements, GeometryObjectsProcessor geometryProcessor, SiteModel selectedSiteModel)
        {
            Document document = _document;
            // The tolerance is read once and carried in the context, so every rule uses the same
            // value.
            double tolerance = DocumentManager.GlobalEqualPointTolerance;

            // Everything is split against everything before the graph is built, so every shared
            // point is a node.
            IReadOnlyList<GeometryWrapperBase> subEdges = PreFileCheckSplitPipeline.BuildSubEdges(blockLotElements);
            if (ChecksCancellation.IsCancellationRequested()) return;

            var graph = new GraphWrapper();
            // When the split yields no sub-edges, the graph is built from all collected edges as
            // they are.
            var graphEdges = subEdges.Count > 0
                ? subEdges.OfType<EdgeWrapperBase>().ToList()
                : PreFileCheckCollectedEdges.All(blockLotElements).OfType<EdgeWrapperBase>().ToList();
            graph.BuildGraph(graphEdges, () => { }, _ => { }, false);

            LimitOfExclusionZones exclusionZones = LimitOfExclusionZoneBuilder.Build(blockLotElements);
            // Edges in limit-of-exclusion zones leave the graph before open ends are detected and
            // before any rule sees it.
            PreFileCheckExclusion.RemoveExcludedGraphEdges(graph, exclusionZones);

            var context = new PreFileCheckContext
            {
                Graph = graph,
                SubEdges = subEdges,
                Elements = blockLotElements,
                ExclusionZones = exclusionZones,
                Tolerance = tolerance
            };

            var defects = new List<PreFileCheckDefect>();
            // One transaction spans surface resolution, open-end and overlap detection, and every
            // rule. ResolveSurfaces calls GetObject without a transaction argument, so it relies
            // on this being the top transaction.
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                ResolveSurfaces(context);
                context.OpenEndNodes = PreFileCheckOpenEnds.Detect(graph, blockLotElements, transaction, DocumentManager.MaxIssueLengthToFlag);
                // Overlaps are resolved on all collected edges rather than on the split sub-edges.
                context.Overlaps = PreFileCheckOverlapResolver.Resolve(
                    PreFileCheckCollectedEdges.All(blockLotElements).OfType<EdgeWrapperBase>(), transaction, exclusionZones);

                // Rules run in registry order, and all of them read the same context.
                foreach (IPreFileCheckRule rule in PreFileCheckRuleRegistry.Rules)
                {
                    // A cancellation between rules returns without a commit; the defects gathered
                    // so far are dropped and Result is not set.
                    if (ChecksCancellation.IsCancellationRequested()) return;
                    try
                    {
                        foreach (var defect in rule.Detect(context) ?? Enumerable.Empty<PreFileCheckDefect>())
                        {
                            if (defect == null) continue;
                            // A defect that already carries a rule id keeps it; otherwise it takes
                            // the id of the rule that produced it.
                            defect.RuleId ??= rule.RuleId;
                            defects.Add(defect);
                        }
                    }
                    catch (Exception ex)
                    {
                        // One failing rule is logged; the others still run.
                        _logger.LogError("PreFileCheckWork.Rule", $"Rule {rule.RuleId} failed", ex);
                    }
                }
                // The commit is reached only after every rule has run.
                transaction.Commit();
            }

            // Dismissals made on an earlier check of the same drawing carry over by key, from this
            // session and from the drawing's metadata.
            PreFileCheckDismissals.EnsureKeys(defects);
            if (PreFileCheckSessionStore.TryGet(document.Name, out var previous) && previous?.Result?.Defects != null)
            {
                // Dismissals from the previous result in this session are found by document name.
                PreFileCheckDismissals.Apply(defects, PreFileCheckDismissals.CollectDismissedKeys(previous.Result.Defects));
            }
            // Dismissals stored in the drawing's metadata are applied next.
            PreFileCheckDismissals.Apply(defects, _fileOperations.ReadPreFileCheckMetadata()?.DismissedKeys);

            // Passed is computed from the defect list after dismissals have been applied.
            var result = new PreFileCheckResult
            {
                Defects = defects,
                Passed = PreFileCheckResult.ComputePassed(defects),
                ContentHash = PreFileCheckContentHash.Compute(blockLotElements, document),
                RanAtUtc = DateTime.UtcNow
            };
            // The map holds each role's layer names; null lists become empty and blank names are
            // dropped.
            var layersByRole = (_selectedLayers ?? new Dictionary<string, List<LayerModel>>())
                .ToDictionary(pair => pair.Key, pair => (pair.Value ?? new List<LayerModel>()).Select(l => l.Value).Where(n => !string.IsNullOrWhiteSpace(n)).ToList());
            var summary = new PreFileCheckResultSummary
            {
                ContentHash = result.ContentHash,
                RanAtUtc = result.RanAtUtc,
                CheckedLayers = layersByRole.Values.SelectMany(v => v).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                HandseedAtCheck = document.Database?.Handseed.ToString()
            };
            // The summary's counts, including HardDefectCount used in the message below, come from
            // the result.
            PreFileCheckDismissals.RefreshCounts(summary, result);
            Result = result;

            // The session store and the drawing metadata receive the same summary.
            PreFileCheckSessionStore.Set(document.Name, result, summary, layersByRole, exclusionZones);
            _fileOperations.WritePreFileCheckMetadata(summary);
            PreFileCheckLiveTracker.Activate(document);

            var graphData = graph.ToVisualizationData(Stage, "2D", Array.Empty<string>());
            // The graph data is aligned with the detected open ends, given overlap highlights,
            // enriched with the defects and with context layer edges before it is sent.
            GraphVisualizationSnapshotService.AlignNakedFlagsToOpenEnds(graphData, context.OpenEndNodes);
            graphData.OverlapHighlights.AddRange(PreFileCheckOverlapResolver.ToHighlights(context.Overlaps));
            GraphVisualizationSnapshotService.EnrichWithPreFileCheckIssues(graphData, defects);
            GraphVisualizationSnapshotService.AppendContextLayerEdges(graphData, blockLotElements);
            PreFileCheckReportInjector.InjectReport(result);
            PreFileCheckGraphInjector.InjectGraph(graphData);

            DocumentManager.WriteMessageToCommandLine(
                $"\nPre file check: {(result.Passed ? "passed" : "blocking issues found")} — {summary.HardDefectCount} blocking, {defects.Count} in all.\n");
            // The progress message is skipped when no server is running.
            WebSocketServerManager.Server?.SendProgress(WebSocketTask.GraphComputed.Name, 100, new Dictionary<string, object>
            {
                { "status", "Done" },
                { "passed", result.Passed },
                { "youAreIn", GetType().Name }
            });
        }

        /// <summary>
        /// The surfaces picked in the wizard; with one it is the surface the coverage rules test,
        /// with several they are pasted into one combined surface first.
        /// </summary>
        private void ResolveSurfaces(PreFileCheckContext context)
        {
            var ids = new List<ObjectId>();
            foreach (var handle in SelectedSurfaceHandleIds ?? new List<string>())
            {
                if (ObjectHelpers.TryGetObjectIdFromHandle(handle, out var id) && !id.IsNull && !id.IsErased)
                    ids.Add(id);
            }
            // Road combo surfaces from initialization are added after the handles chosen in the
            // wizard.
            if (_initializationSurfaces != null && _initializationSurfaces.TryGetValue(LayerManager.ROAD_COMBO_JSON_NAME, out var picked))
                ids.AddRange(picked.Select(surface => surface.ObjectId));
            // Duplicate ids are removed, so a surface picked both ways counts once.
            ids = ids.Distinct().ToList();
            context.SurfaceIds = ids;
            // With no ids, CombinedSurfaceId is left unset.
            if (ids.Count == 1)
            {
                context.CombinedSurfaceId = ids[0];
            }
            else if (ids.Count > 1)
            {
                try
                {
                    // Objects that are not TIN surfaces are dropped from the combination.
                    var wrappers = ids.Select(id => id.GetObject(OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.TinSurface)
                        .Where(s => s != null)
                        .Select(s => new SurfaceWrapper(s))
                        .ToList();
                    var (_, combinedId) = SurfaceUtils.CreateCombinedSurface(wrappers, "LORDETEC_PreFileCheck_Combined");
                    context.CombinedSurfaceId = combinedId;
                }
                catch (Exception ex)
                {
                    // After a failure, CombinedSurfaceId stays unset while SurfaceIds still lists
                    // the picked surfaces.
                    _logger.LogError("PreFileCheckWork.CombineSurfaces", "Could not combine the selected surfaces", ex);
                }
            }
        }
    }
}
