/*
 * Runs a staged 3D grading check on lot lines. It builds block and lot elements and wraps the road
 * surfaces as projection elements. It then creates feature lines within the selected site,
 * computes node adjacency, extends naked nodes against the surface and samples elevations onto
 * edges. After that it adds PI points, highlights extension and elevation errors, and collects
 * curb, right-of-way, edge-of-pavement and center line elevations. One BlockLotElements instance
 * is passed by ref from step to step, and each handler's returned elements replace it, so later
 * steps see earlier changes. The _projectionElements field is filled once and then shared by the
 * extension, elevation assignment and elevation collection steps, while road splits queued during
 * extension are applied at the end with the object dictionary refreshed around them.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Handlers;
using Utils.FeatureLine;

namespace LORDETEC.Civil3D.Commands.Standalone
{
    /// <summary>
    /// 3D grading validation command that checks extensions and elevations of lot lines.
    /// Uses feature lines, node adjacency, and surface-based elevation assignment for complete 3D validation.
    /// </summary>
    internal class CheckExtensionsElevationsGradingCommand(Autodesk.AutoCAD.ApplicationServices.Document doc) : Common.Commands.Base.BaseGradingCheckCommand
    {
        #region Private Fields
        // Reference to the commands embedded editor
        private readonly Autodesk.AutoCAD.EditorInput.Editor _commandEditor = doc.Editor;
        #endregion

        #region Public Properties
        /// <summary>
        /// Process types handled by this command
        /// </summary>
        public override ProcessType[] ProcessTypes => new[] { ProcessType.Extensions, ProcessType.Elevations, ProcessType.PiPoints, ProcessType.FeatureLines };

        /// <summary>
        /// Stores projection elements (original or combined TIN surface) for 3D operations
        /// </summary>
        private LORDETEC.Civil3D.Common.SurfaceElements? _projectionElements;
        #endregion

        #region Abstract Method Implementations
        /// <summary>
        /// Executes grading feature lines analysis of all objects in all layers
        /// </summary>
        public override void ExecuteAction()
        {
            // The outer try logs any exception with its type and message, reports 100 as failed,
            // and rethrows. The caller still sees the failure after the progress display has been
            // closed out.
            try
            {
                // Progress values rise through the steps: 0, 15, 25, 40, 55 and 75. PI points
                // report 77 then 82, highlighting 90, elevation collection 92 then 94, and splits
                // 96 only when requests are pending. The run ends at 97 and then 100.
                SendProgress("Starting Extensions & Elevations Check", 0);

                // Each step logs a start and a completion entry with the same ProcessContext key,
                // so one run can be followed through the log by the Step values.
                _logger.LogOperation("ExecuteAction.Start", "Starting Extensions & Elevations Check",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "Step", "Start" },
                        { "ValidationType", "Extensions & Elevations (3D)" }
                    });

                // Step 1: Initialize block lot elements with feature lines
                var (blockLotElements, blockLotObjectsDict, surfaces, geometryProcessor) =
                    InitializeBlockLotElementsWithAttributes();
                // Only the elements and the object dictionary stop the run. The surfaces from the
                // same tuple are passed on as they are, and CreateProjectionElementsFromService
                // substitutes an empty dictionary when they are null.
                if (blockLotElements == null || blockLotObjectsDict == null)
                {
                    _logger.LogOperation("ExecuteAction.InitializationFailed", "Failed to initialize block lot elements",
                        new Dictionary<string, object>
                        {
                            { "ProcessContext", "ExecuteAction" },
                            { "Step", "InitializationFailed" },
                            { "Reason", "Cannot proceed with extensions and elevations check" }
                        });
                    // Returns normally after reporting 100 instead of throwing, so a failed
                    // initialization ends the command without going through the outer catch.
                    SendProgress("Initialization Failed", 100);
                    return;
                }

                // Every count uses a null-conditional chain with a fallback of 0, so missing lists
                // log as zero rather than throwing.
                _logger.LogOperation("ExecuteAction.ElementsInitialized", "Block lot elements initialized successfully",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "Step", "ElementsInitialized" },
                        { "LotLinesCount", blockLotElements.LotLines?.Item1?.Count ?? 0 },
                        { "BlockLotObjectsCount", blockLotObjectsDict?.Count ?? 0 },
                        { "SurfacesCount", surfaces?.Count ?? 0 }
                    });

                SendProgress("Elements Initialized", 15);

                // Step 2: Create projection elements from service data
                CreateProjectionElementsFromService(surfaces!);
                // CreateProjectionElementsFromService catches its own errors and leaves
                // _projectionElements null in that case. The run then continues without surfaces,
                // and the 3D steps receive null.
                SendProgress("Projection Elements Created", 25);

                // Step 3: Create feature lines with site
                _logger.LogOperation("ExecuteAction.CreateFeatureLines", "Creating feature lines with site",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "Step", "CreateFeatureLines" },
                        { "TotalLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                    });

                // GetSiteModel returns null when no site is selected or the lookup throws. The
                // null-forgiving operator passes that null on to ProcessFeatureLines, which
                // resolves the site by name.
                var selectedSiteModel = GetSiteModel();
                // Passed by ref so the handler's updated elements, including the created feature
                // lines, are the ones adjacency and extension work on.
                ProcessFeatureLines(ref blockLotElements, selectedSiteModel!);

                _logger.LogOperation("ExecuteAction.CreateFeatureLines.Complete", "Feature lines creation completed",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "Step", "CreateFeatureLines" },
                        { "UpdatedLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                    });

                SendProgress("Feature Lines Created", 40);

                // Step 4: Compute node adjacency
                _logger.LogOperation("ExecuteAction.ComputeNodeAdjacency", "Computing node adjacency graph network",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "Step", "ComputeNodeAdjacency" },
                        { "TotalLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                    });

                // blockLotElements goes by ref so any replacement made by the call is seen by the
                // extension step. The returned value is read here only for its AdjacencyList count
                // in the logs and in the final progress report.
                var computed = ComputeNodeAdjacency(ref blockLotElements);

                _logger.LogOperation("ExecuteAction.ComputeNodeAdjacency.Complete", "Node adjacency computation completed",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "Step", "ComputeNodeAdjacency" },
                        { "AdjacencyListCount", computed?.AdjacencyList?.Count ?? 0 }
                    });

                SendProgress("Node Adjacency Computed", 55);

                // Step 5: Extend naked nodes to the surface using 3D elevation data
                _logger.LogOperation("ExecuteAction.ExtendNakedNodes3D", "Extending naked nodes using 3D logic",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "Step", "ExtendNakedNodes3D" },
                        { "HasProjectionElements", _projectionElements != null },
                        { "TotalLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                    });

                // Clears pending road splits, then runs the average, collect and extend handlers
                // with _projectionElements, and finally samples surface elevations onto edges.
                // Exceptions inside are rethrown and reach the outer catch.
                ExtendNakedNodes3D(ref blockLotElements!);

                _logger.LogOperation("ExecuteAction.ExtendNakedNodes3D.Complete", "3D naked nodes extension completed",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "Step", "ExtendNakedNodes3D" },
                        { "UpdatedLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                    });

                SendProgress("3D Naked Nodes Extension Completed", 75);

                // Step 6: Add PI points using the original preferred road surface (don't use combined surface)
                Autodesk.Civil.DatabaseServices.Site? acSite3D = _siteManager?.GetSite(GetSiteModel()?.Name);
                // Picks the first road wrapper that is a SurfaceWrapper with a non-null ObjectId.
                // When none exists the PI point step is skipped without a progress report or log
                // entry. The site resolved just above through a fresh GetSiteModel call is reused
                // by the elevation collection step.
                var roadSurface3D = _projectionElements?.Roads.Item1?.OfType<SurfaceWrapper>()
                    .FirstOrDefault(s => s != null && !s.ObjectId.IsNull);
                if (roadSurface3D != null)
                {
                    try
                    {
                        // The label is the layer name when it has non-whitespace text, otherwise
                        // the surface name, otherwise "UnnamedSurface". For example, a LayerName
                        // of only spaces falls through to Surface.Name.
                        var preferredSurfaceName3D = !string.IsNullOrWhiteSpace(roadSurface3D.LayerName)
                            ? roadSurface3D.LayerName
                            : roadSurface3D.Surface!.Name ?? "UnnamedSurface";
                        SendProgress("Step 6 - Adding PI Points", 77,
                            new Dictionary<string, object> { { "subtask", $"Using surface '{preferredSurfaceName3D}' for PI points" } });
                        _logger.LogOperation("ExecuteAction.AddPiPoints.Start", "Adding PI points using surface: " + preferredSurfaceName3D);

                        // Handle selects the AddPiPoints operation and ExecuteAction runs it;
                        // serviceOnly is passed as true. The handler's elements then replace the
                        // local reference, so highlighting works on the elements with the added PI
                        // points.
                        var piHandler3D = new LORDETEC.Civil3D.Common.FeatureLinesHandler(blockLotElements!, roadSurface3D, acSite3D!, serviceOnly: true);
                        piHandler3D.Handle(FeatureLineProcessType.AddPiPoints);
                        piHandler3D.ExecuteAction();
                        blockLotElements = piHandler3D.BlockLotElements;

                        SendProgress("Step 6 - PI Points Added", 82,
                            new Dictionary<string, object> { { "subtask", $"PI points added using surface: {preferredSurfaceName3D}" } });
                        _logger.LogOperation("ExecuteAction.AddPiPoints.Success", "Added PI points using surface: " + preferredSurfaceName3D);
                    }
                    catch (Exception piEx3D)
                    {
                        // Failures here are logged but not rethrown, so highlighting and elevation
                        // collection still run. The local reference keeps whatever it held before
                        // this step.
                        _logger.LogError("ExecuteAction.AddPiPoints.Error", "Failed while adding PI points or computing elevations", piEx3D);
                    }
                }

                // Step 7: Highlight all errors in the drawing.
                _logger.LogOperation("ExecuteAction.HighlightErrors", "Highlighting all relevant 3D error types",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "Step", "HighlightErrors" },
                        { "ErrorTypes", "Extensions, Elevations" },
                        { "TotalLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                    });

                // Highlight extensions, elevations and other relevant 3D errors
                var lotLines = blockLotElements!.LotLines!.Value;
                // The lot lines are copied into a local and passed by ref through both highlight
                // passes, extensions first and then elevations.
                HighlightErrors(ref lotLines, ProcessType.Extensions, true);
                HighlightErrors(ref lotLines, ProcessType.Elevations, true);
                // Without this write-back, any replacement made to the local by the ref calls
                // would not reach blockLotElements.
                blockLotElements.LotLines = lotLines;

                _logger.LogOperation("ExecuteAction.HighlightErrors.Complete", "3D error highlighting completed",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "Step", "HighlightErrors" },
                        { "ErrorTypesHighlighted", "Extensions, Elevations" }
                    });

                // Reaching 90 here means both highlight passes finished without throwing; the
                // elevation collection below cannot abort the run because its helper returns a
                // flag instead.
                SendProgress("3D Error Highlighting Completed", 90);

                // Step 7.5: Collect elevations for curbs, right of ways, EOP and road center line
                #region Step 7.5
                SendProgress("Step 7.5 - Collecting Elevations", 92,
                    new Dictionary<string, object> { { "subtask", "Collecting elevations for curbs, right of ways, EOP, and road center line (CL)" } });

                _logger.LogOperation("ExecuteAction.CollectElevations.Start",
                    "Starting elevation collection for curbs, RW, EOP, and CL");

                // The helper returns false instead of throwing, so the split and export steps run
                // either way. _projectionElements and the site are passed with the null-forgiving
                // operator even when earlier lookups left them null.
                var elevationsCollected = CollectCurbRwEopElevations(
                    ref blockLotElements, _projectionElements!, acSite3D!, _siteManager);

                // Only the progress text and the log entry differ between the two branches;
                // neither branch stops the run.
                if (elevationsCollected)
                {
                    SendProgress("Step 7.5 - Elevations Collected", 94,
                        new Dictionary<string, object> { { "subtask", "Elevations collected for curbs, right of ways, EOP, and road center line (CL)" } });

                    _logger.LogOperation("ExecuteAction.CollectElevations.Success",
                        "Completed elevation collection for curbs, RW, EOP, and CL");
                }
                else
                {
                    SendProgress("Step 7.5 - Elevations Collection Failed", 94,
                        new Dictionary<string, object> { { "subtask", "Elevation collection failed for curbs, right of ways, EOP, and road center line (CL)" } });

                    _logger.LogOperation("ExecuteAction.CollectElevations.Failed",
                        "Elevation collection failed for curbs, RW, EOP, and CL");
                }

                #endregion

                // Step 7.75: Refresh the dictionary's Road* entries from the updated lists,
                // then apply pending road edge splits queued by the collectors and refresh again
                // so subsequent steps see the split edges.
                RefreshRoadLayerBlockLotObjectsDict(blockLotElements!, blockLotObjectsDict!);
                // The split queue is read through a static method and was cleared at the start of
                // ExtendNakedNodes3D. It therefore holds only requests queued since then by this
                // run's extension and collection steps.
                var pendingSplits = ExtendAndGetElevationHandler.GetPendingRoadElementSplits();
                if (pendingSplits.Count > 0)
                {
                    SendProgress("Step 7.75 - Road Element Splits", 96);
                    // Splits are applied only when requests exist. The dictionary is then
                    // refreshed a second time so its road entries carry the split edges rather
                    // than the pre-split ones.
                    ApplyPendingRoadElementSplits(ref blockLotElements!, pendingSplits, blockLotObjectsDict!);
                    RefreshRoadLayerBlockLotObjectsDict(blockLotElements!, blockLotObjectsDict!);
                }

                // Step 8: Finalize processing
                SendProgress("Extensions & Elevations Processing Complete", 97);

                // From here on only reporting remains; the geometry work ends with the splits
                // above.
                _logger.LogOperation("ExecuteAction.SetupEventsAndExport", "Setting up lot lines events and exporting JSON",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "Step", "SetupEventsAndExport" },
                        { "TotalLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                    });

                // Runs after the splits and refreshes, so event setup and the dictionary update
                // see the final edge lists.
                SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements!, blockLotObjectsDict!);

                // Success is judged only by whether any lot lines remain. Zero lot lines is logged
                // as a no-elements result, not as an error, and the final report still says Done.
                int totalLotLines = blockLotElements?.LotLines?.Item1?.Count ?? 0;
                int totalNodes = computed?.AdjacencyList?.Count ?? 0;

                _logger.LogOperation("ExecuteAction.Results", "Extensions & Elevations Check Results",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "Step", "Results" },
                        { "TotalLotLines", totalLotLines },
                        { "TotalNodes", totalNodes },
                        { "ValidationType", "Extensions & Elevations (3D)" },
                        { "Success", totalLotLines > 0 }
                    });

                if (totalLotLines > 0)
                {
                    _logger.LogOperation("ExecuteAction.Success", "Extensions and elevations check completed successfully",
                        new Dictionary<string, object>
                        {
                            { "ProcessContext", "ExecuteAction" },
                            { "Step", "Success" },
                            { "Message", "3D validation for extensions and elevations completed" },
                            { "Details", "Feature line creation, node adjacency computation and 3D extension completed" },
                            { "ExportStatus", "Lot lines events have been set up, dictionary updated, and JSON exported" }
                        });
                }
                else
                {
                    _logger.LogOperation("ExecuteAction.NoElements", "No elements found to process",
                        new Dictionary<string, object>
                        {
                            { "ProcessContext", "ExecuteAction" },
                            { "Step", "NoElements" },
                            { "TotalLotLines", totalLotLines }
                        });
                }

                // The final payload carries the lot line and node counts together with the runtime
                // class name of this command.
                SendProgress("Extensions & Elevations Check Complete", 100,
                    new Dictionary<string, object>
                    {
                        { "status", "Done" },
                        { "totalLotLines", totalLotLines },
                        { "totalNodes", totalNodes },
                        { "validationType", "Extensions & Elevations (3D)" },
                        { "youAreIn", this.GetType().Name }
                    }
                );
            }
            catch (Exception ex)
            {
                _logger.LogError("ExecuteAction.Error", "Error during extensions and elevations check", ex,
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "ExecuteAction" },
                        { "ErrorType", ex.GetType().Name },
                        { "ErrorMessage", ex.Message }
                    });
                SendProgress("Extensions & Elevations Check Failed", 100);
                // A bare throw keeps the original stack trace for the caller after logging and the
                // failure progress report.
                throw;
            }
        }

        #region Private Support Methods

        /// <summary>
        /// Gets the site model from the selected site, or null when no site is selected
        /// </summary>
        private Common.MVVM.Models.SiteModel? GetSiteModel()
        {
            // Any exception while reading the selected site is written to the command line and the
            // debug log, and null is returned, so a site lookup failure does not stop the check.
            try
            {
                // Use the site manager's selected site
                Autodesk.Civil.DatabaseServices.Site? selectedSite = _siteManager?.SelectedSite;
                if (selectedSite != null)
                {
                    // Only the name and ObjectId are copied into the model. ProcessFeatureLines
                    // and the PI point step later resolve the Civil 3D site again from this name.
                    var siteModel = new Common.MVVM.Models.SiteModel
                    {
                        Name = selectedSite.Name,
                        ObjectId = selectedSite.ObjectId
                    };
                    
                    GradingFeatureLinesLogger.Debug($"\nUsing selected site: {selectedSite.Name}\n");
                    return siteModel;
                }
                else
                {
                    GradingFeatureLinesLogger.Debug("\nWarning: No site selected. Feature lines will be created without site context.\n");
                    // A null model here means the feature line handler receives whatever GetSite
                    // returns for a null name.
                    return null;
                }
            }
            catch (Exception ex)
            {
                _commandEditor?.WriteMessage($"\nWarning: Could not get site model: {ex.Message}\n");
                GradingFeatureLinesLogger.Debug($"\nWarning: Could not get site model: {ex.Message}\n");

                return null;
            }
        }

        /// <summary>
        /// Processes feature lines creation and updates
        /// </summary>
        private void ProcessFeatureLines(ref BlockLotElements blockLotElements, Common.MVVM.Models.SiteModel selectedSiteModel)
        {
            // Unlike GetSiteModel, errors here are rethrown after debug logging, so a feature line
            // failure aborts the whole check through the outer catch in ExecuteAction.
            try
            {
                GradingFeatureLinesLogger.Debug("\nCreating feature lines...\n");
                
                // When _siteManager is null the site is null too, and it is passed on to the
                // handler with the null-forgiving operator.
                var acSite = _siteManager?.GetSite(selectedSiteModel?.Name);
                FeatureLinesHandler featureLinesHandler = new(blockLotElements, acSite!, _siteManager);
                // One handler instance runs two operations in order: it first gathers all feature
                // lines, then creates feature lines. Each Handle call selects the operation that
                // the following ExecuteAction runs, so the pairs must stay in this order.
                featureLinesHandler.Handle(FeatureLineProcessType.GetAllFeatureLines);
                featureLinesHandler.ExecuteAction();

                featureLinesHandler.Handle(FeatureLineProcessType.CreateFeatureLine);
                featureLinesHandler.ExecuteAction();

                // The handler's elements replace the caller's through ref, so the caller sees the
                // created feature lines.
                blockLotElements = featureLinesHandler.BlockLotElements;

                GradingFeatureLinesLogger.Debug("Feature lines processing completed.\n");
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError during feature lines processing: {ex.Message}\n");
                throw;
            }
        }

        /// <summary>
        /// Extends naked nodes using the existing handler with Clear support.
        /// This is the traditional 2D approach retained for backwards compatibility.
        /// </summary>
        public static void ExtendNakedNodesHelper(ref BlockLotElements blockLotElements)
        {
            // This path passes null projection elements and true as the third handler argument,
            // where ExtendNakedNodes3D passes _projectionElements and false.
            try
        {
            GradingFeatureLinesLogger.Debug("\nStarting naked nodes extension...\n");
            // Pending split requests are cleared before any extension work, so requests from an
            // earlier run are not applied again.
            ExtendAndGetElevationHandler.ClearPendingRoadElementSplits();
            
            // Check for cancellation before starting
            if (ChecksCancellation.IsCancellationRequested())
            {
                // Cancellation is checked between stages. An early return leaves the caller's
                // reference unchanged, because it is replaced only after the extend stage
                // completes.
                return;
            }
            
            // Step 1: Compute extension average limit using existing handler
            ComputeExtensionAverageHandler avgHandler = new(blockLotElements, null);
            avgHandler.ExecuteAction();
            // The limit from the first handler is fed into both later handlers, so the average
            // must be computed before collection and extension.
            var averageLimit = avgHandler.ExtensionAverageLimit;
            
            // Check for cancellation after average computation
            if (ChecksCancellation.IsCancellationRequested())
            {
                return;
            }
            
            // Step 2: Collect extension data (traditional 2D mode - no projection elements)
            CollectExtensionDataHandler collectHandler = new(blockLotElements, null, true)
            {
                ExtensionAverageLimit = averageLimit
            };
            // Collection runs with the same limit before extension; both handlers are built on the
            // same blockLotElements instance.
            collectHandler.ExecuteAction();
            
            // Check for cancellation after data collection
            if (ChecksCancellation.IsCancellationRequested())
            {
                return;
            }
            
            // Step 3: Extend naked nodes using existing handler
            ExtendAndGetElevationHandler extendHandler = new(blockLotElements, null, true)
            {
                ExtensionAverageLimit = averageLimit
            };
            extendHandler.ExecuteAction();
            
            // Check for cancellation after extension
            if (ChecksCancellation.IsCancellationRequested())
            {
                return;
            }
            
            // Only the extend handler's elements are taken back; the average and collect handlers'
            // results reach the caller only through that instance.
            blockLotElements = extendHandler.BlockLotElements;
            
            GradingFeatureLinesLogger.Debug("\nNaked nodes extension completed successfully.\n");
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Debug($"\nError during naked nodes extension: {ex.Message}\n");
            // Rethrows after debug logging so the caller decides how to handle the failure.
            throw;
        }
    }

    /// <summary>
    /// Extends naked nodes using 3D elevation data and projection elements.
    /// This method uses the 3D extension handlers that incorporate elevation surface data.
    /// </summary>
    /// <param name="blockLotElements">The block lot elements to process</param>
    private void ExtendNakedNodes3D(ref BlockLotElements blockLotElements)
    {
        try
        {
            // Clearing first ties the split queue to this run; ExecuteAction reads it after
            // elevation collection.
            ExtendAndGetElevationHandler.ClearPendingRoadElementSplits();
            _logger.LogOperation("ExtendNakedNodes3D.Start", "Starting 3D naked nodes extension",
                new Dictionary<string, object>
                {
                    { "ProcessContext", "ExtendNakedNodes3D" },
                    { "HasProjectionElements", _projectionElements != null },
                    { "TotalLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                });

            // Step 1: Compute extension average limit using 3D handler with projection elements
            ComputeExtensionAverageHandler avgHandler3D = new(blockLotElements!, _projectionElements);
            // Same three-stage order as ExtendNakedNodesHelper, but every handler receives
            // _projectionElements and false, and there are no cancellation checks between stages.
            // If projection creation failed, null is passed along.
            avgHandler3D.ExecuteAction();
            var averageLimit = avgHandler3D.ExtensionAverageLimit;

            // Step 2: Collect extension data using 3D handler
            CollectExtensionDataHandler collectHandler3D = new(blockLotElements!, _projectionElements, false)
            {
                ExtensionAverageLimit = averageLimit
            };
            collectHandler3D.ExecuteAction();

            // Step 3: Extend naked nodes using 3D handler
            ExtendAndGetElevationHandler extendHandler3D = new(blockLotElements!, _projectionElements, false)
            {
                ExtensionAverageLimit = averageLimit
            };
            extendHandler3D.ExecuteAction();

            // Elevations are assigned only after this replacement, so sampling runs on the
            // elements the extend handler produced.
            blockLotElements = extendHandler3D.BlockLotElements;

            _logger.LogOperation("ExtendNakedNodes3D.ExtensionComplete", "3D naked nodes extension completed",
                new Dictionary<string, object>
                {
                    { "ProcessContext", "ExtendNakedNodes3D" },
                    { "HasProjectionElements", _projectionElements != null },
                    { "UpdatedLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                });

            // Step 4: Assign elevation from surface to all edges using feature lines
            AssignElevationFromSurfaceToAllEdges(blockLotElements!);

            // Any failure in the three handlers or in elevation assignment is logged once here and
            // rethrown to ExecuteAction.
            _logger.LogOperation("ExtendNakedNodes3D.Complete", "3D naked nodes extension and elevation assignment completed successfully",
                new Dictionary<string, object>
                {
                    { "ProcessContext", "ExtendNakedNodes3D" },
                    { "HasProjectionElements", _projectionElements != null },
                    { "UpdatedLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                });
        }
        catch (Exception ex)
        {
            _logger.LogError("ExtendNakedNodes3D.Error", "Error during 3D naked nodes extension", ex,
                new Dictionary<string, object>
                {
                    { "ProcessContext", "ExtendNakedNodes3D" },
                    { "HasProjectionElements", _projectionElements != null }
                });
            throw;
        }
    }
    #endregion

    #region 3D Support Methods

    /// <summary>
    /// Creates projection elements from service data without file loading.
    /// Populates _projectionElements by splitting the surfaces dictionary
    /// into road surfaces using the road layer patterns.
    /// </summary>
    /// <param name="surfaces">Surfaces dictionary from the initialization step</param>
    private void CreateProjectionElementsFromService(Dictionary<string, List<GeometryWrapperBase>> surfaces)
    {
        // Errors are logged and swallowed, leaving _projectionElements null. Later steps either
        // check it for null or pass it on with the null-forgiving operator.
        try
        {
            // Road layer patterns for the selected layers are looked up under the road combo name
            // and given as the only template, so the SurfaceElements constructor sorts surfaces
            // into Roads by that pattern. A null surfaces dictionary becomes an empty one.
            _logger.LogOperation("CreateProjectionElementsFromService.Start", "Creating projection elements using surface data from service",
                new Dictionary<string, object>
                {
                    { "ProcessContext", "CreateProjectionElementsFromService" },
                    { "SurfacesCount", surfaces?.Count ?? 0 }
                });

            // Get road surface layer patterns
            var roadTemplate = _layerTableModel.TryGetLayerPatternsByElementType(_selectedLayers, LayerManager.ROAD_COMBO_JSON_NAME);

            // Create projection elements with roads categorization
            _projectionElements = new LORDETEC.Civil3D.Common.SurfaceElements(
                surfaces ?? new Dictionary<string, List<GeometryWrapperBase>>(),
                new List<Dictionary<string, List<string>>> { roadTemplate }
            );

            // Extract surface handle ID from projection elements ObjectId
            if (_projectionElements.Roads.Item1 != null && _projectionElements.Roads.Item1.Count > 0)
            {
                // Only the first road entry is used. The direct cast throws if that entry is not a
                // SurfaceWrapper, and the catch then sets _projectionElements to null.
                var roadSurface = (SurfaceWrapper)_projectionElements.Roads.Item1[0];
                if (roadSurface != null)
                {
                    // SelectedSurfaceHandleIds is replaced with a one-element list, not appended
                    // to. It stays as it was when Roads is empty.
                    SelectedSurfaceHandleIds = new List<string> { roadSurface.ObjectId.Handle.ToString() };

                    _logger.LogOperation("CreateProjectionElementsFromService.SurfaceHandleExtracted",
                        "Extracted surface handle ID from TinSurface ObjectId during initialization",
                        new Dictionary<string, object>
                        {
                            { "SurfaceObjectId", roadSurface.ObjectId.Handle.Value },
                            { "SurfaceHandleIds", SelectedSurfaceHandleIds },
                            { "SurfaceName", roadSurface.LayerName }
                        });
                }
            }

            _logger.LogOperation("CreateProjectionElementsFromService.Success", "Projection elements created successfully using service data",
                new Dictionary<string, object>
                {
                    { "ProcessContext", "CreateProjectionElementsFromService" },
                    { "SurfacesCount", surfaces?.Count ?? 0 },
                    { "RoadsCount", _projectionElements.Roads.Item1?.Count ?? 0 },
                    { "HasSurfaceHandleId", SelectedSurfaceHandleIds != null && SelectedSurfaceHandleIds.Any() }
                });
        }
        catch (Exception ex)
        {
            _logger.LogError("CreateProjectionElementsFromService.Error", "Error creating projection elements from service data", ex,
                new Dictionary<string, object>
                {
                    { "ProcessContext", "CreateProjectionElementsFromService" },
                    { "SurfacesCount", surfaces?.Count ?? 0 }
                });
            // Resetting to null after a partial failure means later steps never see a half-built
            // projection object.
            _projectionElements = null; // Fallback to null on error
        }
    }

    /// <summary>
    /// Combines multiple road surfaces in the provided projection elements into a single temporary TIN.
    /// Replaces the list of road surfaces so downstream handlers can continue using SurfaceElements.
    /// Returns an Action to dispose/delete the temporary surface (caller should invoke when done).
    /// </summary>
    /// <param name="projectionElements">Projection elements containing road surfaces to combine</param>
    /// <param name="sendProgress">Optional progress callback for UI updates</param>
    public static Action? CombineRoadSurfacesInProjectionElements(
        SurfaceElements projectionElements,
        Action<string, int, string>? sendProgress = null,
        Dictionary<string, List<GeometryWrapperBase>>? surfacesDictionary = null)
    {
        // Returns null whenever no temporary surface was made: no surfaces, one usable surface, or
        // a creation failure. Otherwise it returns a delegate that erases the temporary TIN, and
        // the caller must invoke it when finished.
        var logger = GradingFeatureLinesLogger.Instance;

        try
        {
            // Use surfaces from SurfaceElements or fall back to the dictionary if needed
            List<SurfaceWrapper>? roadSurfaces = null;

            // Primary source: Use existing SurfaceElements road surfaces
            if (projectionElements?.Roads.Item1 != null && projectionElements.Roads.Item1.Count > 0)
            {
                // Entries that are not SurfaceWrapper, are null, or have a null ObjectId are
                // dropped.
                roadSurfaces = projectionElements.Roads.Item1.OfType<SurfaceWrapper>().Where(s => s != null && !s.ObjectId.IsNull).ToList();
            }

            // Fallback: if SurfaceElements has no road surfaces, take them from the dictionary
            if ((roadSurfaces == null || roadSurfaces.Count == 0) && surfacesDictionary != null)
            {
                // Fallback order: the dictionary's road combo entry if present, otherwise the
                // surfaces from every entry of the dictionary.
                if (surfacesDictionary.TryGetValue(LayerManager.ROAD_COMBO_JSON_NAME, out var surfaceList))
                {
                    roadSurfaces = surfaceList.OfType<SurfaceWrapper>().Where(s => s != null && !s.ObjectId.IsNull).ToList();
                }
                else
                {
                    // Otherwise take the surfaces from every dictionary entry
                    roadSurfaces = surfacesDictionary.Values
                        .SelectMany(list => list)
                        .OfType<SurfaceWrapper>()
                        .Where(s => s != null && !s.ObjectId.IsNull)
                        .ToList();
                }
            }

            // For example, one surface found only through the dictionary is copied into an empty
            // Roads list, so readers of Roads.Item1[0] still find it. With zero surfaces nothing
            // changes, and no temporary surface is made in either case.
            if (roadSurfaces == null || roadSurfaces.Count <= 1)
            {
                if (roadSurfaces != null && roadSurfaces.Count == 1)
                {
                    // Ensure roads list contains the single surface
                    if (projectionElements?.Roads.Item1 == null || projectionElements.Roads.Item1.Count == 0)
                    {
                        if (projectionElements!.Roads.Item1 == null)
                        {
                            projectionElements.Roads.Item1 = new List<GeometryWrapperBase>();
                        }
                        projectionElements.Roads.Item1.Clear();
                        projectionElements.Roads.Item1.Add(roadSurfaces[0]);
                        logger.LogOperation("CombineRoadSurfacesInProjectionElements.PopulatedSingleSurface",
                            "Populated Roads.Item1 with single surface from dictionary");
                    }
                }
                return null;
            }

            // Filter out empty surfaces - only include surfaces with triangles
            var validRoadSurfaces = new List<SurfaceWrapper>();
            // Each candidate is opened read-only in one transaction. A surface that is not a
            // TinSurface or has no triangles is skipped, and an error opening one is logged
            // without stopping the loop. Without an active document, every candidate counts as
            // valid.
            var doc = DocumentManager.ActiveDocument;
            if (doc != null)
            {
                using var transaction = doc.TransactionManager.StartTransaction();
                foreach (var surfaceWrapper in roadSurfaces)
                {
                    try
                    {
                        var tinSurface = transaction.GetObject(surfaceWrapper.ObjectId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.TinSurface;
                        if (tinSurface != null && tinSurface.Triangles.Count > 0)
                        {
                            validRoadSurfaces.Add(surfaceWrapper);
                        }
                        else
                        {
                            logger.LogOperation("CombineRoadSurfacesInProjectionElements.SkippedEmptySurface",
                                $"Skipped surface '{tinSurface?.Name ?? "Unknown"}' - no triangles or invalid",
                                new Dictionary<string, object>
                                {
                                    { "SurfaceName", tinSurface?.Name ?? "Unknown" }
                                });
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError("CombineRoadSurfacesInProjectionElements.ValidateSurfaceError",
                            $"Error validating surface '{surfaceWrapper.ObjectId.Handle}'", ex);
                    }
                }
                // The commit only closes the read transaction; no surface was modified.
                transaction.Commit();
            }
            else
            {
                // If no document context, use surfaces as-is
                validRoadSurfaces = roadSurfaces;
            }

            // For example, three road surfaces where two have no triangles leave one valid
            // surface. It replaces Roads directly and the method returns null, while three valid
            // ones go on to be combined.
            if (validRoadSurfaces.Count == 0)
            {
                logger.LogError("CombineRoadSurfacesInProjectionElements.NoValidSurfaces",
                    "No valid surfaces with triangles found to combine", null);
                // The failure is reported at 60 with a reason, and null tells the caller that
                // there is nothing to clean up.
                sendProgress?.Invoke("Combined Surface Failed", 60, "No valid surfaces found");
                return null;
            }

            if (validRoadSurfaces.Count == 1)
            {
                // Only one valid surface - use it directly
                if (projectionElements?.Roads.Item1 == null)
                {
                    projectionElements!.Roads.Item1 = new List<GeometryWrapperBase>();
                }
                projectionElements.Roads.Item1.Clear();
                projectionElements.Roads.Item1.Add(validRoadSurfaces[0]);
                logger.LogOperation("CombineRoadSurfacesInProjectionElements.SingleValidSurface",
                    "Only one valid surface found, using it directly");
                return null;
            }

            // Report surface creation startup
            sendProgress?.Invoke("Creating Combined Surface", 45,
                $"Combining {validRoadSurfaces.Count} road surfaces for all handlers");

            logger.LogOperation("CombineRoadSurfacesInProjectionElements.Start",
                $"Combining {validRoadSurfaces.Count} road surfaces (filtered from {roadSurfaces.Count} total)");

            // The GUID in N format has 32 hex digits and no dashes, which keeps the temporary
            // surface name unique for each call.
            var tempSurfaceName = $"Temp_CombinedRoadSurface_{Guid.NewGuid():N}";

            // Create combined temporary surface through SurfaceUtils helper
            var (combinedTemporarySurface, combinedTemporarySurfaceId) =
                SurfaceUtils.CreateCombinedSurface(validRoadSurfaces, tempSurfaceName);
            // If SurfaceUtils reports no surface or a null id, Roads is left untouched and no
            // cleanup delegate is returned.
            if (combinedTemporarySurface == null || combinedTemporarySurfaceId.IsNull)
            {
                logger.LogError("CombineRoadSurfacesInProjectionElements.CreateCombinedSurface.Failed",
                    "Failed to create combined surface", null);
                sendProgress?.Invoke("Combined Surface Failed", 60, "Failed to create combined surface");
                return null;
            }

            // Replace the road surfaces in projectionElements with only the combined surface
            if (projectionElements?.Roads.Item1 == null)
            {
                projectionElements!.Roads.Item1 = new List<GeometryWrapperBase>();
            }

            // Roads is cleared and given the combined surface alone, so handlers reading
            // Roads.Item1[0] sample the combined TIN instead of any single source surface.
            projectionElements.Roads.Item1.Clear();
            projectionElements.Roads.Item1.Add(combinedTemporarySurface);

            // Build detailed surface name list
            var surfaceNames = string.Join(", ", roadSurfaces.Select(w =>
                string.IsNullOrWhiteSpace(w.LayerName) ? w.Surface!.Name ?? "UnnamedSurface" : w.LayerName));

            // Report surface creation completion with details
            sendProgress?.Invoke("Combined Surface Ready", 60, $"Temporary surface created: {surfaceNames}");

            logger.LogOperation("CombineRoadSurfacesInProjectionElements.Complete",
                $"Created temp combined surface '{tempSurfaceName}' and updated projection elements");

            // Return cleanup action to delete the temporary surface when caller completes.
            var capturedSurfaceId = combinedTemporarySurfaceId;
            // The ObjectId is captured in a local, so the delegate erases exactly this surface. It
            // returns early for a null id, and errors while erasing are logged, not thrown, so
            // cleanup does not fail the caller.
            return () =>
            {
                if (capturedSurfaceId.IsNull)
                    return;

                try
                {
                    SurfaceUtils.EraseSurface(capturedSurfaceId);
                    sendProgress?.Invoke("Temporary Surface Deleted", 90, $"Deleted temp combined surface");
                    logger.LogOperation("CombineRoadSurfacesInProjectionElements.DeleteTempSurface",
                        $"Deleted temporary surface (id = {capturedSurfaceId.Handle})");
                }
                catch (Exception ex)
                {
                    logger.LogError("CombineRoadSurfacesInProjectionElements.DeleteTempSurface.Error",
                        "Failed to delete temporary combined surface", ex);
                }
            };
        }
        catch (Exception ex)
        {
            logger.LogError("CombineRoadSurfacesInProjectionElements.Error",
                "Error while combining road surfaces in projection elements", ex);
            // Errors outside the cleanup delegate are logged and rethrown, unlike the per-surface
            // validation errors above.
            throw;
        }
    }

    /// <summary>
    /// Assigns elevation from the road surface to all edges in lot lines and blocks.
    /// This is critical for proper 3D elevation visualization before calculating average limits.
    /// </summary>
    /// <param name="blockLotElements">The block lot elements to process</param>
    private void AssignElevationFromSurfaceToAllEdges(BlockLotElements blockLotElements)
    {
        // Returns early without error when there is no road surface or no lot lines. Only the
        // first road surface is sampled, which after combining is the temporary TIN.
        try
        {
            _logger.LogOperation("AssignElevationFromSurfaceToAllEdges.Start", "Starting elevation assignment from surface to all edges",
                new Dictionary<string, object>
                {
                    { "ProcessContext", "AssignElevationFromSurfaceToAllEdges" },
                    { "HasProjectionElements", this._projectionElements != null },
                    { "TotalLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                });

            // Validate inputs
            if (this._projectionElements?.Roads.Item1 == null || this._projectionElements.Roads.Item1.Count == 0)
            {
                _logger.LogOperation("AssignElevationFromSurfaceToAllEdges.NoSurface", "No surface available for elevation assignment", null);
                return;
            }

            // Get the road surface
            var roadSurface = (SurfaceWrapper)this._projectionElements.Roads.Item1[0];
            if (roadSurface == null)
            {
                _logger.LogOperation("AssignElevationFromSurfaceToAllEdges.NoRoadSurface", "No road surface wrapper available for elevation assignment", null);
                return;
            }

            // Get lot lines edges
            var edgesLotLines = blockLotElements?.LotLines?.Item1; // all edges

            if (edgesLotLines == null || edgesLotLines.Count == 0)
            {
                _logger.LogOperation("AssignElevationFromSurfaceToAllEdges.NoLotLines", "No lot lines available for elevation assignment", null);
                return;
            }

            // Process all edges
            int processedCount = 0;
            int successfulCount = 0;
            int errorCount = 0;

            // Entries that are not EdgeWrapperBase are filtered out. An exception on one edge is
            // counted and logged without stopping the loop.
            foreach (EdgeWrapperBase edge in edgesLotLines.OfType<EdgeWrapperBase>())
            {
                try
                {
                    // Right-of-way road edges are not skipped here; every edge with a feature line
                    // gets its elevation sampled from the road surface.
                    if (edge.FeatureLineObjectId.HasValue && roadSurface.ObjectId != ObjectId.Null)
                    {
                        // Each edge gets its own log key with the running processed count as
                        // suffix, so keys repeat after a failed edge because the count was not
                        // advanced.
                        _logger.LogOperation($"AssignElevationFromSurfaceToAllEdges.ProcessingEdge_{processedCount}",
                            "Assigning elevation from surface to edge",
                            new Dictionary<string, object>
                            {
                                { "EdgeId", edge.ObjectId.Handle.Value },
                                { "FeatureLineId", edge.FeatureLineObjectId.Value.Handle.Value },
                                { "SurfaceId", roadSurface.ObjectId.Handle.Value }
                            });

                        // Assign elevation from road surface to feature line
                        global::Utils.FeatureLine.PiPointsPopulator.AssignElevationFromSurface(
                            edge,
                            roadSurface,
                            assignElevationsFromSurface: true);
                        
                        successfulCount++;
                    }
                    else
                    {
                        _logger.LogOperation($"AssignElevationFromSurfaceToAllEdges.SkipEdge_{processedCount}",
                         "Skipping edge without feature line",
                         new Dictionary<string, object>
                         {
                             { "EdgeId", edge.ObjectId.Handle.Value },
                         });   
                    }

                    // The count advances for sampled and skipped edges but not for failed ones.
                    // For example, 10 edges where 7 have feature lines and one of those throws end
                    // with TotalProcessed 9, SuccessCount 6 and ErrorCount 1.
                    processedCount++;
                }
                catch (Exception ex)
                {
                    errorCount++;
                    _logger.LogError($"AssignElevationFromSurfaceToAllEdges.Error_{processedCount}",
                        "Error assigning elevation from surface to edge", ex,
                        new Dictionary<string, object>
                        {
                            { "EdgeId", edge.ObjectId.Handle.Value },
                            { "SurfaceId", roadSurface.ObjectId.Handle.Value }
                        });
                }
            }

            _logger.LogOperation("AssignElevationFromSurfaceToAllEdges.Complete", "Elevation assignment from surface completed",
                new Dictionary<string, object>
                {
                    { "ProcessContext", "AssignElevationFromSurfaceToAllEdges" },
                    { "TotalProcessed", processedCount },
                    { "SuccessCount", successfulCount },
                    { "ErrorCount", errorCount },
                    { "SurfaceId", roadSurface.ObjectId.Handle.Value }
                });
        }
        catch (Exception ex)
        {
            _logger.LogError("AssignElevationFromSurfaceToAllEdges.Error", "Error during elevation assignment from surface to all edges", ex,
                new Dictionary<string, object>
                {
                    { "ProcessContext", "AssignElevationFromSurfaceToAllEdges" },
                    { "HasProjectionElements", this._projectionElements != null }
                });
            // Only errors outside the per-edge loop reach here, and they are rethrown to
            // ExtendNakedNodes3D.
            throw;
        }
}

/// <summary>
/// Wraps CollectCurbRwEopElevationsHandler. On success the handler's elements replace the caller's
/// and true is returned; any exception is logged and turned into false, leaving the caller's
/// reference as it was.
/// </summary>
public static bool CollectCurbRwEopElevations(
    ref BlockLotElements? blockLotElements,
    SurfaceElements projectionElements,
    Autodesk.Civil.DatabaseServices.Site? site = null,
    SiteManager? siteManager = null)
{
    try
    {
        var logger = GradingFeatureLinesLogger.Instance;
        logger.LogOperation("CollectCurbRwEopElevations.Start",
            "Starting elevation collection for curbs, RW, EOP, and CL");

        // Create and execute the handler
        var handler = new CollectCurbRwEopElevationsHandler(
            blockLotElements,
            projectionElements,
            site,
            siteManager);
        // The handler runs once with the given site and site manager, either of which may be null.
        handler.ExecuteAction();

        blockLotElements = handler.BlockLotElements;

        logger.LogOperation("CollectCurbRwEopElevations.Success",
            "Completed elevation collection for curbs, RW, EOP, and CL");

        return true;
    }
    catch (Exception ex)
    {
        var logger = GradingFeatureLinesLogger.Instance;
        logger.LogError("CollectCurbRwEopElevations.Error",
            "Failed while collecting elevations for curbs, RW, EOP, and CL", ex);
        return false;
    }
}

/// <summary>Applies the pending road element splits while edge event processing is suspended
/// and removes the applied requests from the pending queue.
/// </summary>
public static void ApplyPendingRoadElementSplits(
    ref BlockLotElements blockLotElements,
    IReadOnlyList<LORDETEC.Civil3D.Common.Dtos.RoadElementSplitRequest> pending,
    Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
{
    // The using declaration disposes the suspension scope when the method returns, so edge event
    // processing resumes only after both the splits and the queue removal have finished.
    using var scope = LORDETEC.Civil3D.Common.Handlers.EdgeEventMonitor
        .SuspendProcessing("CheckExtensionsElevations.ApplyPendingRoadElementSplits");

    // The applicator reports through snapshot which requests it handled. Only those are removed
    // from the queue, so any request outside the snapshot stays pending.
    global::Utils.CurveUtils.RoadElementSplitApplicator.Apply(
        ref blockLotElements,
        pending,
        blockLotObjectsDict,
        out var snapshot);

    ExtendAndGetElevationHandler.RemovePendingRoadElementSplits(snapshot);
}

/// <summary>Repopulates the dictionary's Road* entries from the freshly-mutated blockLotElements
/// lists so downstream validation operates against the post-split geometry.
/// </summary>
public static void RefreshRoadLayerBlockLotObjectsDict(
    BlockLotElements blockLotElements,
    Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
{
    // A null element set or null dictionary makes this a no-op.
    if (blockLotElements == null || blockLotObjectsDict == null) return;

    // A profile overwrites its dictionary entry only when its edge list is non-empty. A null or
    // empty list leaves any existing entry in place, so an entry is never removed here.
    foreach (var profile in Civil3D.Common.Dtos.RoadLayer3DProfiles.All)
    {
        var edges = profile.GetEdges(blockLotElements);
        if (edges != null && edges.Count > 0)
        {
            blockLotObjectsDict[profile.JsonLayerName] = edges;
        }
    }

    // The road center line follows the same rule: it is written under the center line key only
    // when RoadCL holds at least one item.
    var roadCL = blockLotElements.RoadCL?.Item1;
    if (roadCL != null && roadCL.Count > 0)
    {
        blockLotObjectsDict[Civil3D.Common.Managers.LayerManager.ROAD_CENTER_LINE_JSON_NAME] = roadCL;
    }
}

/// <summary>Inverse of <see cref="RefreshRoadLayerBlockLotObjectsDict"/> — pushes the
/// dictionary lists back into the structured BlockLotElements via the
/// per-profile setter delegate, and the road center line geometry into RoadCL.
/// </summary>
public static void SyncBlockLotElementsRoadLayersFromDict(
    ref BlockLotElements blockLotElements,
    Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
{
    // Null arguments make this a no-op, as in the refresh method.
    if (blockLotElements == null || blockLotObjectsDict == null) return;

    // Only profiles whose dictionary list exists and is non-empty are pushed through their setter;
    // other profiles keep their current edges.
    foreach (var profile in Civil3D.Common.Dtos.RoadLayer3DProfiles.All.Where(profile => blockLotObjectsDict.TryGetValue(profile.JsonLayerName, out var list) && list != null && list.Count > 0))
    {
        profile.SetEdges(blockLotElements, blockLotObjectsDict[profile.JsonLayerName]);
    }

    // The center line is written only when RoadCL already has a value, so a missing RoadCL is not
    // created from the dictionary.
    if (blockLotObjectsDict.TryGetValue(Civil3D.Common.Managers.LayerManager.ROAD_CENTER_LINE_JSON_NAME, out var roadCL)
        && roadCL != null
        && roadCL.Count > 0
        && blockLotElements.RoadCL.HasValue)
    {
        // The structure is copied out, updated with SetGeometry and assigned back; without the
        // assignment the updated geometry would not reach blockLotElements.
        var roadCLStructure = blockLotElements.RoadCL.Value;
        roadCLStructure.SetGeometry(roadCL);
        blockLotElements.RoadCL = roadCLStructure;
    }
}
#endregion
#endregion
    }
}
