/*
 * Shared base for grading feature line commands in a Civil 3D drawing. It holds the per-run state
 * (selected layers, project and tolerance settings, chosen site and surfaces, block lot geometry)
 * and the managers that act on that state. Execute reads the previous run's JSON, keeps the
 * lot-line attributes from it, and starts the layer requirements check as a UI task. Later stages,
 * such as the layer name review and the preparation review, start through the other Run...Async
 * methods, and subclasses supply the actual line processing. Wizard settings enter through
 * ApplyWizardPayload, and the cleanup methods prune flagless Invalid results and recompute parent
 * statuses before highlighting or JSON export.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Wrappers;
using Dtos;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObjectHelpers = LORDETEC.Civil3D.Common.Helpers.ObjectHelpers;
using CommonEdgeExtension = LORDETEC.Civil3D.Common.Dtos.EdgeExtension;
using CommonEdgeElevation = LORDETEC.Civil3D.Common.Dtos.EdgeElevation;
using DocumentManager = LORDETEC.Civil3D.Common.Managers.DocumentManager;
using OperationResult = LORDETEC.Civil3D.Common.Dtos.OperationResult;
using CommonProcessType = LORDETEC.Civil3D.Common.Types.ProcessType;
using CommonActionResultType = LORDETEC.Civil3D.Common.Types.ActionResultType;
using GradingFeatureLinesLogger = LORDETEC.Civil3D.Common.Loggers.GradingFeatureLinesLogger;

namespace LORDETEC.Civil3D.Common.Core
{
    /// <summary>
    /// Abstract: subclasses implement RunGradingFeatureLinesOperations and ProcessBlockLotElements,
    /// while this class carries the common state and the wizard, validation, replay and cleanup
    /// steps they use. The layer manager and the preparation manager receive this instance, so they
    /// can reach its public members such as LabelManager, SiteManager and BlockLotObjectsDict.
    /// </summary>
    public abstract class GradingFeaturesLinesWorkBase :
        IExecuteCommand,
        LORDETEC.Civil3D.Contracts.IGradingFeatureLinesCommonWorkContract
    {
        /// <summary>
        /// Built in the constructor from the passed document's database and editor. The same
        /// instance also goes to the error handler and to each CrossLayerOverlapErrorHandler built
        /// in this class.
        /// </summary>
        protected readonly LabelManager _labelManager;
        /// <summary>
        /// Taken from DocumentManager.ActiveDocument in the constructor. Most uses below guard it
        /// with ?., so a null document yields null names and skipped editor messages there.
        /// </summary>
        protected readonly Document _document;
        protected readonly List<SettingModel> _settings;
        /// <summary>
        /// Not readonly. InitializeSiteModel stores the chosen site in its SelectedSite, and
        /// BuildTestRunReplayStageContext later writes that site into the replay JSON.
        /// </summary>
        protected SiteManager _siteManager;
        /// <summary>
        /// Filled together with _selectedLayers by CollectSelectedLayersFromViewModal. Within this
        /// class it is only read for logging.
        /// </summary>
        protected bool _resetMetadata;
        protected SurfaceElements _projectionElements;
        /// <summary>
        /// Built first with a null object dictionary in the constructor.
        /// RunGradingFeatureLinesReviewAsync rebuilds it with the current _blockLotObjectsDict, so
        /// the review sees the geometry collected by then.
        /// </summary>
        protected LORDETEC.Civil3D.Core.GradingFeatureLinesPreparationReviewManager _preperationManager;
        /// <summary>
        /// Runs layer validation and opens the layer name review modal. CanExecuteAfterValidation
        /// and RunInitializeLayerNameReviewAsync both read its CanExecute flag.
        /// </summary>
        protected GradingFeatureLinesLayerManager _gradingFeatureLineslayerManager;
        protected BlockLotElements _blockLotElementsProcessed;
        /// <summary>
        /// Geometry grouped by a string key. The dictionary cleanup method walks each non-null list
        /// in it, and the preparation review receives it when RunGradingFeatureLinesReviewAsync
        /// runs.
        /// </summary>
        protected Dictionary<string, List<GeometryWrapperBase>> _blockLotObjectsDict;
        /// <summary>
        /// Set by InitializeValues from the lot lines of the previously saved JSON. It is an empty
        /// list when there is no previous data or no lot-line entry.
        /// </summary>
        protected List<SimplifiedEdgeAttributes> Attributes;

        // Centralized file operations
        protected readonly GradingFeatureLineFilesOperations _fileOperations;
        /// <summary>
        /// Centralized error handler for all grading feature line operations.
        /// </summary>
        protected readonly GradingFeatureLinesErrorHandler _errorHandler;

        /// <summary>
        /// The label manager for this operation cycle. Provides single source of truth for all label operations.
        /// </summary>
        public LabelManager LabelManager => _labelManager;

        public SiteManager SiteManager => _siteManager;

        /// <summary>
        /// Gets the name of the document associated with this operation.
        /// </summary>
        public string DocumentName => _document?.Name;

        /// <summary>
        /// Gets the dictionary of block lot objects organized by type.
        /// </summary>
        public Dictionary<string, List<GeometryWrapperBase>> BlockLotObjectsDict => _blockLotObjectsDict;

        /// <summary>
        /// Gets the processed block lot elements after operations have been completed.
        /// </summary>
        internal BlockLotElements BlockLotElementsProcessed => _blockLotElementsProcessed;

        /// <summary>
        /// Gets the surface elements used for projection operations.
        /// </summary>
        internal SurfaceElements ProjectionElements => _projectionElements;

        /// <summary>
        /// Gets a value indicating whether the operation can be executed after validation.
        /// </summary>
        public bool CanExecuteAfterValidation =>
            _gradingFeatureLineslayerManager?.CanExecute ?? false;

        public bool OpenWizardInsteadOfLayerNameReview { get; set; } = false;
        /// <summary>
        /// ProjectId and ProjectName reach storage only when the matching Set...InFileOperations
        /// method runs. ApplyWizardPayload does this for non-empty values.
        /// </summary>
        public string ProjectId { get; set; } = string.Empty;
        public string ProjectName { get; set; } = string.Empty;
        /// <summary>
        /// May hold blanks, padding or duplicates that differ only in case.
        /// GetSelectedSurfaceHandles normalizes them for the replay context, but
        /// SetSelectedSurfaceInfoInFileOperations passes the raw list.
        /// </summary>
        public List<string> SelectedSurfaceHandleIds { get; set; } = new List<string>();

        /// <summary>
        /// ApplyWizardPayload points its AllSelectedLayers at the same dictionary instance as
        /// _selectedLayers, so later in-place changes to that dictionary show in both.
        /// </summary>
        protected readonly LayerTableModel _layerTableModel = new LayerTableModel();
        /// <summary>
        /// Maps a layer role key to the chosen layers. ApplyWizardPayload and
        /// CollectSelectedLayersFromViewModal replace it whole rather than editing it, and the
        /// validation logs and BuildSelectedLayerReplayJson read it.
        /// </summary>
        protected Dictionary<string, List<LayerModel>> _selectedLayers = new Dictionary<string, List<LayerModel>>();
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Starts with case-insensitive layer keys. SetPropertyLineSurfaceHandleId replaces the
        /// whole dictionary with the resolver's map, so afterwards the comparer is whatever that
        /// map uses.
        /// </summary>
        protected Dictionary<string, string> _propertyLineSurfaceHandleIdByLayer =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Existing elevation surface choice per layer, with case-insensitive keys.
        /// BuildExistingElevationSurfaceReplayJson serializes it in key order.
        /// </summary>
        protected Dictionary<string, ExistingElevationSurfaceSelection> _existingElevationSurfaceByLayer =
            new Dictionary<string, ExistingElevationSurfaceSelection>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Extra evidence copied into each replay context. SetIntegrityEvidence turns null into an
        /// empty object, so the DeepClone there has an object to copy.
        /// </summary>
        protected JObject _integrityEvidence = new JObject();

        /// <summary>
        /// The document argument supplies the database and editor for the label manager, the error
        /// handler and the file operations, whereas _document comes from the active document. The
        /// layer and preparation managers receive this instance while _labelManager, _errorHandler
        /// and _fileOperations are still null.
        /// </summary>
        protected GradingFeaturesLinesWorkBase(Document document, List<SettingModel> settings)
        {
            _document = DocumentManager.ActiveDocument;
            _settings = settings;
            _preperationManager = new LORDETEC.Civil3D.Core.GradingFeatureLinesPreparationReviewManager(this, null);
            _gradingFeatureLineslayerManager = new GradingFeatureLinesLayerManager(this);
            _siteManager = new SiteManager();
            _labelManager = new LabelManager(document.Database, document.Editor);
            _errorHandler = new GradingFeatureLinesErrorHandler(document.Editor, document.Database);
            _errorHandler.SetSyncLabelManager(_labelManager); // Set the sync label manager to avoid async issues
            // Logs how many labels the fresh label manager reports, as a baseline for later label
            // counts in the log.
            GradingFeatureLinesLogger.Instance.LogMessage($"[GradingFeaturesLinesWorkBase] Set sync LabelManager. Work class LabelManager: {LabelManager.GetLabels().Count} labels initially.", LogLevel.Info);
            _fileOperations = new GradingFeatureLineFilesOperations(document);
            _blockLotObjectsDict = new Dictionary<string, List<GeometryWrapperBase>>();
        }

        /// <summary>
        /// Virtual entry point. An exception thrown synchronously while reading previous data,
        /// extracting attributes or starting the validation task is logged here and not rethrown,
        /// so the command returns normally. Failures inside the started task are not caught here,
        /// because its task is not awaited.
        /// </summary>
        public virtual void Execute()
        {
            try
            {
                InitializeValues();
            }
            catch (Exception ex)
            {
                _logger.LogError("Execute.Error", "Failed during Execute() method.", ex,
                    new Dictionary<string, object> { { "DocumentName", _document?.Name } });
            }
        }

        /// <summary>
        /// Implemented by subclasses to run the actual grading feature line processing on the state
        /// prepared by this class.
        /// </summary>
        public abstract void RunGradingFeatureLinesOperations();

        /// <summary>
        /// The ref parameter lets an implementation replace the caller's BlockLotElements instance,
        /// not only change its contents.
        /// </summary>
        public abstract void ProcessBlockLotElements(ref BlockLotElements blockLotElements, GeometryObjectsProcessor geometryProcessor, SiteModel selectedSiteModel);

        /// <summary>
        /// Previous data is read and Attributes is set before the validation task starts. The task
        /// returned by RunCheckForLayersRequirementsAsync is discarded, so this method returns as
        /// soon as the task has been started.
        /// </summary>
        private void InitializeValues()
        {
            _logger.LogOperation("RunGradingFeatureLinesFilePreparationChecker", "Starting grading feature lines processing");

            _logger.LogOperation("ReadFromJson", "Reading previous results from JSON file");
            var previousData = ReadFromJson();

            _logger.LogOperation("ExtractPreviousAttributes", "Extracting attributes from previous data");
            Attributes = ExtractPreviousAttributes(previousData);

            _logger.LogOperation("RunCheckForLayersRequirementsAsync", "Starting layer requirements validation");
            RunCheckForLayersRequirementsAsync();
        }

        /// <summary>
        /// Wraps CheckForLayersRequirements in an AsyncTask, starts it through
        /// OnStartOperationWithUIAsync and returns that task to the caller. Only exceptions raised
        /// while building or starting the task reach the catch, where they are logged, echoed to
        /// the editor, written to debug output and rethrown.
        /// </summary>
        public Task RunCheckForLayersRequirementsAsync()
        {
            try
            {
                // Log the beginning of the operation
                _logger.LogOperation("RunCheckForLayersRequirementsAsync.Start",
                    "Starting asynchronous layer requirements validation",
                    new Dictionary<string, object>
                    {
                        { "SelectedLayersCount", _selectedLayers?.Count ?? 0 },
                        { "ResetMetadata", _resetMetadata },
                        { "HasLayerManager", _gradingFeatureLineslayerManager != null },
                        { "ExecutionContext", "UI Task" }
                    });

                // CheckForLayersRequirements is passed as a delegate, so it runs inside the task
                // and not on this call.
                var asyncTask = new LORDETEC.Civil3D.Contracts.AsyncTask(CheckForLayersRequirements);

                _logger.LogOperation("RunCheckForLayersRequirementsAsync.TaskCreated",
                    "Layer requirements validation task created",
                    new Dictionary<string, object>
                    {
                        { "TaskType", "AsyncTask" },
                        { "DelegateMethod", "CheckForLayersRequirements" },
                        { "ExecutionMode", "WithUI" }
                    });

                // The returned task comes straight from OnStartOperationWithUIAsync, and awaiting
                // it is left to the caller.
                return asyncTask.OnStartOperationWithUIAsync();
            }
            catch (System.Exception ex)
            {
                _logger.LogError("GradingFeatureLines2DWork", "Failed to check for layers requirements for lines processing", ex,
                    new Dictionary<string, object>
                    {
                        { "SelectedLayersCount", _selectedLayers?.Count ?? 0 },
                        { "FailurePoint", "RunCheckForLayersRequirementsAsync" },
                        { "Exception", ex.GetType().Name }
                    });
                _document?.Editor?.WriteMessage($"\n{"Failed to check for layers requirements for lines processing"}: {ex.Message}\n");
                LORDETEC.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Debug(
                    "GradingFeatureLines2DWork",
                    $"Failed to check for layers requirements for lines processing",
                    ex);
                // When called through Execute, the rethrown exception is caught and logged a
                // second time under Execute.Error.
                throw;
            }
        }

        /// <summary>
        /// Opens the layer name review modal only when the layer manager reports CanExecute after
        /// validation. Otherwise it returns an already completed task, so awaiting callers continue
        /// at once.
        /// </summary>
        public Task RunInitializeLayerNameReviewAsync()
        {
            try
            {
                if (_gradingFeatureLineslayerManager.CanExecute)
                {
                    // Cleared before InitializeLayerNameReview runs, so the modal starts without
                    // the previous tool view model.
                    _gradingFeatureLineslayerManager.ValidateFeatureLineToolViewModel = default;
                    var asyncTask = new LORDETEC.Civil3D.Contracts.AsyncTask(InitializeLayerNameReview);
                    return asyncTask.OnStartOperationWithUIAsync();
                }

            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLines2DWork", "Failed to initialize selected layers for lines processing", ex);
                _document?.Editor?.WriteMessage($"\n{"Failed to initialize selected layers for lines processing"}: {ex.Message}\n");
                LORDETEC.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Debug(
                    "GradingFeatureLines2DWork",
                    $"Failed to initialize selected layers for lines processing",
                    ex);
                throw;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each call creates a new preparation review manager with the current
        /// _blockLotObjectsDict, replacing the one from the constructor that had none. It then runs
        /// InitializeReviewViewModel as a UI task, and exceptions while building or starting it are
        /// logged, echoed and rethrown.
        /// </summary>
        public Task RunGradingFeatureLinesReviewAsync()
        {
            try
            {
                _preperationManager = new LORDETEC.Civil3D.Core.GradingFeatureLinesPreparationReviewManager(this, _blockLotObjectsDict);
                var asyncTask = new LORDETEC.Civil3D.Contracts.AsyncTask(_preperationManager.InitializeReviewViewModel);
                return asyncTask.OnStartOperationWithUIAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLines2DWork", "Failed to initialize 2d linework review modal", ex);
                _document?.Editor?.WriteMessage($"\n{"Failed to initialize 2d linework review modal"}: {ex.Message}\n");
                LORDETEC.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Debug(
                    "GradingFeatureLines2DWork",
                    $"Failed to initialize 2d linework review modal",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Looks up the site by the model's name and creates it when none exists. The found or
        /// created site's ObjectId is copied into the model, and the same model instance is
        /// returned. SelectedSite is assigned even when both calls yield null, which clears any
        /// earlier selection.
        /// </summary>
        public SiteModel InitializeSiteModel(SiteModel selectedSiteModel)
        {

            var site = _siteManager.GetSite(selectedSiteModel?.Name) ?? _siteManager.CreateSite(selectedSiteModel?.Name);
            if (site != null)
                selectedSiteModel.ObjectId = site.ObjectId; // Update the model with the actual ObjectId

            _siteManager.SelectedSite = site;

            return selectedSiteModel;
        }

        /// <summary>
        /// Returns the null entries of the lot-line list, not the non-null ones, and LogNullCheck
        /// reports their count. When the elements, LotLines or its list are null, an empty list
        /// stands for zero nulls. Example: [a, null, b, null] gives a list of two nulls.
        /// </summary>
        public List<GeometryWrapperBase> CheckForNulls(BlockLotElements blockLotElements)
        {
            if (blockLotElements?.LotLines?.Item1 == null)
            {
                return new List<GeometryWrapperBase>();
            }

            return blockLotElements.LotLines?.Item1?.Where(ll => ll == null).ToList();
        }

        /// <summary>
        /// Extracts attributes from previous data for processing lot lines.
        /// </summary>
        /// <param name="previousData">The previous data loaded from file</param>
        /// <returns>List of SimplifiedEdgeAttributes or empty list if no previous data available</returns>
        public List<SimplifiedEdgeAttributes> ExtractPreviousAttributes(GradingFeatureLineData previousData)
        {
            // Reads the lot-line entry of the saved element dictionary and takes one attribute
            // object per saved lot line, in saved order. Each path returns a list, empty when any
            // level is missing, so callers need no null check.
            _logger.LogOperation("ExtractPreviousAttributes.Start",
                "Starting extraction of attributes from previous data", new Dictionary<string, object>
                {
                    { "HasPreviousData", previousData != null },
                    { "HasLotBlockElements", previousData?.LotBlockElements != null },
                    { "CreatedDate", previousData?.CreatedDate ?? DateTime.MinValue },
                    { "UpdatedDate", previousData?.UpdatedDate ?? DateTime.MinValue }
                });

            // Get lot_line layer name from registry
            var lotLineLayerName = LayerManager.GetAllLayerJsonNames()
                .FirstOrDefault(name => name.ToLower().Contains("lot") && name.ToLower().Contains("line")) ?? "lot_line";

            // The key is the first name, in GetAllLayerJsonNames order, that contains both "lot"
            // and "line" in any case; otherwise it is "lot_line". Example: registered names
            // road_edge and Lot_Line give Lot_Line.
            if (previousData?.LotBlockElements != null &&
                previousData.LotBlockElements.ContainsKey(lotLineLayerName) &&
                previousData.LotBlockElements.TryGetValue(
                    lotLineLayerName,
                    out var lotLines
                ))
            {
                // Attributes are taken as they are, so a lot line without attributes contributes a
                // null entry and the count still equals LotLineCount.
                var attributes = lotLines.Select(ll => ll.Attributes).ToList();

                _logger.LogOperation("ExtractPreviousAttributes.Success",
                    "Successfully extracted attributes from previous data", new Dictionary<string, object>
                    {
                        { "LotLineCount", lotLines.Count },
                        { "AttributeCount", attributes.Count },
                        { "HasValidAttributes", attributes.Any() },
                        { "LayerTypes", string.Join(", ", lotLines.Select(ll => ll.LayerName).Distinct()) }
                    });

                return attributes;
            }

            // The reason separates three cases: no data, no element dictionary, and a dictionary
            // without the lot-line key.
            _logger.LogOperation("ExtractPreviousAttributes.Empty",
                "No previous attributes found to extract", new Dictionary<string, object>
                {
                    { "Reason", previousData == null ? "No previous data" :
                               previousData.LotBlockElements == null ? "No lot block elements" : "No lot lines found" }
                });

            return new List<SimplifiedEdgeAttributes>();
        }

        /// Logs information about null lot lines for debugging purposes
        public void LogNullCheck(BlockLotElements blockLotElements)
        {
            // The same null count goes both to the structured log and to the debug output.
            var nullCheckResult = CheckForNulls(blockLotElements);
            _logger.LogOperation("NullCheck", "Checking for null lot lines",
                new Dictionary<string, object> { { "NullCount", nullCheckResult.Count } });
            LORDETEC.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Debug(
                $"{nullCheckResult.Count} null lotLines\n");
        }

        /// <summary>
        /// Runs inside the UI task started by RunCheckForLayersRequirementsAsync, and the layer
        /// manager does the validation itself. The completion log records whether the manager now
        /// has a LayerNameReviewViewModel, which CollectSelectedLayersFromViewModal later reads.
        /// </summary>
        public void CheckForLayersRequirements()
        {
            // Log the beginning of the layer requirements check
            _logger.LogOperation("CheckForLayersRequirements.Start", "Starting validation of layer requirements",
                new Dictionary<string, object> {
                    { "HasSelectedLayers", _selectedLayers != null && _selectedLayers.Any() },
                    { "SelectedLayerCount", _selectedLayers?.Count ?? 0 },
                    { "DocumentName", _document?.Name ?? "Unknown" },
                    { "ResetMetadata", _resetMetadata }
                });

            // Log layer composition for debugging
            if (_selectedLayers != null && _selectedLayers.Any())
            {
                // One entry per layer role with its layer count, where a null list counts as 0.
                System.Collections.Generic.Dictionary<string, object> layerBreakdown = new System.Collections.Generic.Dictionary<string, object>();
                foreach (string layerType in _selectedLayers.Keys)
                {
                    layerBreakdown.Add(layerType, _selectedLayers[layerType]?.Count ?? 0);
                }
                _logger.LogOperation("CheckForLayersRequirements.LayerBreakdown",
                    "Layer type breakdown before validation", layerBreakdown);
            }

            try
            {
                _logger.LogOperation("CheckForLayersRequirements.ValidityCheck", "Executing layer validity checks through layer manager");
                _gradingFeatureLineslayerManager.CheckForObjectsLayerValidity();

                _logger.LogOperation("CheckForLayersRequirements.Complete", "Layer requirements validation completed successfully",
                    new Dictionary<string, object> {
                        { "LayerManagerHasViewModel", _gradingFeatureLineslayerManager.LayerNameReviewViewModel != null },
                        { "ValidationStatus", "Success" }
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError("CheckForLayersRequirements.Error", "Error during layer requirements validation", ex,
                    new Dictionary<string, object> {
                        { "ErrorLocation", "LayerValidity" },
                        { "ErrorType", ex.GetType().Name },
                        { "ValidationStatus", "Failed" }
                    });
                // Rethrown after logging, so the surrounding AsyncTask also sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Delegate that RunInitializeLayerNameReviewAsync hands to AsyncTask.
        /// </summary>
        private void InitializeLayerNameReview()
        {
            _gradingFeatureLineslayerManager.InitializeLayersReviewModal();
        }

        /// <summary>
        /// Reads previous results from the saved file using the centralized file operations.
        /// </summary>
        /// <returns>GradingFeatureLineData if file exists and is valid, null otherwise</returns>
        public GradingFeatureLineData ReadFromJson()
        {
            // A null result, when no valid file is found, becomes an empty attribute list in
            // ExtractPreviousAttributes.
            return _fileOperations.ReadFromJson();
        }

        /// <summary>
        /// Sets the project name.
        /// </summary>
        public void SetProjectNameInFileOperations()
        {
            // An empty name is skipped, so the file operations keep whatever name they had before.
            if (!string.IsNullOrEmpty(ProjectName))
            {
                _fileOperations.SetProjectName(ProjectName);
            }
        }

        /// <summary>
        /// Sets the project ID as the drawing's persistent file ID.
        /// </summary>
        public void SetProjectIdInFileOperations()
        {
            // Stores the ID on the drawing through PersistentFileIdService instead of
            // _fileOperations. An empty ID makes no call, so the stored value stays as it was.
            if (!string.IsNullOrEmpty(ProjectId))
            {
                PersistentFileIdService.SetPersistentFileId(_document, ProjectId);
            }
        }

        /// <summary>
        /// Sets the selected surface information.
        /// </summary>
        public void SetSelectedSurfaceInfoInFileOperations()
        {
            // A null or empty list is skipped. The raw list is passed on without the trimming and
            // de-duplication that GetSelectedSurfaceHandles applies.
            if (SelectedSurfaceHandleIds != null && SelectedSurfaceHandleIds.Any())
            {
                _fileOperations.SetSelectedSurfaceInfo(SelectedSurfaceHandleIds);
            }
        }

        /// <summary>
        /// Sets the max/min tolerance and max overlap tolerance values for highlight errors. This method should be called after setting tolerance values.
        /// </summary>
        public void SetToleranceValuesInFileOperations()
        {
            // Reads the tolerances from the static DocumentManager properties, so
            // ApplyWizardPayload assigns those first and then calls this.
            _fileOperations.SetToleranceValues(
                DocumentManager.MaxIssueLengthToFlag,
                DocumentManager.MinIssueLengthToFlag,
                DocumentManager.MaxOverlapTolerance
            );
        }

        /// <summary>
        /// Sets the PropertyLine surface configuration used by downstream S2C/S2P validation.
        /// Accepts surface names (legacy) or handles.
        /// </summary>
        public void SetPropertyLineSurfaceHandleId(
            Dictionary<string, string> surfaceNameOrHandleByLayer,
            bool fromWizard = false)
        {
            // Once a wizard call sets the flag, it stays true, and later calls without fromWizard
            // do not clear it.
            if (fromWizard)
            {
                _wizardProvidedPropertyLineSurfaceConfig = true;
            }

            // Names or handles are converted to handle IDs per layer before storing. The map is
            // then written out at once, so the field and the files hold the same map.
            _propertyLineSurfaceHandleIdByLayer =
                LORDETEC.Civil3D.Common.Services.PropertyLineSurfaceResolver
                    .ToHandleIdMap(surfaceNameOrHandleByLayer);
            SetPropertyLineSurfaceHandleIdInFileOperations();
        }

        /// <summary>
        /// Writes the resolved PropertyLine surface configuration to workflow cache and dependent files.
        /// </summary>
        public void SetPropertyLineSurfaceHandleIdInFileOperations()
        {
            // Writes whatever map is current, including the initial empty one if nothing has been
            // set.
            _fileOperations.SetPropertyLineSurfaceHandleId(_propertyLineSurfaceHandleIdByLayer);
        }

        protected void SetIntegrityEvidence(JObject evidence)
        {
            // Null becomes an empty object, so BuildTestRunReplayStageContext can call DeepClone
            // on it.
            _integrityEvidence = evidence ?? new JObject();
        }

        /// <summary>
        /// Sends a replay context built from the current state under the given stage name, so the
        /// snapshot reflects the values set up to this call.
        /// </summary>
        protected void SetTestRunReplayContextInFileOperations(string stage)
        {
            _fileOperations.SetTestRunReplayContext(stage, BuildTestRunReplayStageContext());
        }

        private JObject BuildTestRunReplayStageContext()
        {
            // Gathers the inputs of this run into one JSON object: layers, project name, the three
            // tolerances, cleaned surface handles, existing elevation surfaces and integrity
            // evidence. The evidence is deep-copied, so later changes to _integrityEvidence do not
            // alter a context that is already built.
            var replayContext = new JObject
            {
                ["source"] = "civil3d_plugin",
                ["Layers"] = BuildSelectedLayerReplayJson(),
                ["ProjectName"] = ProjectName ?? string.Empty,
                ["MaxIssueLengthToFlag"] = DocumentManager.MaxIssueLengthToFlag,
                ["MinIssueLengthToFlag"] = DocumentManager.MinIssueLengthToFlag,
                ["MaxOverlapTolerance"] = DocumentManager.MaxOverlapTolerance,
                ["SelectedSurfaceHandleIds"] = new JArray(GetSelectedSurfaceHandles()),
                ["ExistingElevationSurfaceByLayer"] = BuildExistingElevationSurfaceReplayJson(),
                ["integrityEvidence"] = _integrityEvidence.DeepClone()
            };

            // ProjectId and SelectedSite are added only when present, so otherwise the keys are
            // absent rather than empty.
            if (!string.IsNullOrWhiteSpace(ProjectId))
            {
                replayContext["ProjectId"] = ProjectId;
            }

            if (_siteManager?.SelectedSite != null)
            {
                // The selected site is written by name, with null turned into an empty string, and
                // by the text of its ObjectId.
                replayContext["SelectedSite"] = new JObject
                {
                    ["name"] = _siteManager.SelectedSite.Name ?? string.Empty,
                    ["object_id"] = _siteManager.SelectedSite.ObjectId.ToString()
                };
            }

            return replayContext;
        }

        private JObject BuildExistingElevationSurfaceReplayJson()
        {
            var replayJson = new JObject();

            // Entries are sorted by key, ignoring case, so the same selections give the same JSON
            // order. A null selection becomes empty strings.
            foreach (var entry in _existingElevationSurfaceByLayer.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
            {
                replayJson[entry.Key] = new JObject
                {
                    ["surfaceName"] = entry.Value?.SurfaceName ?? string.Empty,
                    ["surfaceHandleId"] = entry.Value?.SurfaceHandleId ?? string.Empty
                };
            }

            return replayJson;
        }

        /// <summary>
        /// Builds a mapping from role to layer names for replay. The five internal invalid-layer
        /// roles that ApplyWizardPayload adds are left out, both as keys and as layer names.
        /// </summary>
        private JObject BuildSelectedLayerReplayJson()
        {
            var selectedLayers = new JObject();

            // With no selection the result is an empty object, not null.
            if (_selectedLayers == null)
            {
                return selectedLayers;
            }

            foreach (var layerEntry in _selectedLayers
                         .Where(entry => !IsInternalInvalidLayerRole(entry.Key))
                         .OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Each layer contributes its Value, or its Name when the Value is blank. Blanks
                // are dropped, duplicates differing only in case keep the first spelling, and the
                // names are sorted. Example: Values "Lots", "lots" and a blank one with Name
                // "Parcel" give ["Lots", "Parcel"].
                var values = layerEntry.Value?
                    .Select(layer => string.IsNullOrWhiteSpace(layer?.Value) ? layer?.Name : layer.Value)
                    .Where(layerName => !string.IsNullOrWhiteSpace(layerName) && !IsInternalInvalidLayerRole(layerName))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(layerName => layerName, StringComparer.OrdinalIgnoreCase)
                    .ToList()
                    ?? new List<string>();

                // A role left with no names is omitted rather than written as an empty array.
                if (values.Count > 0)
                {
                    selectedLayers[layerEntry.Key] = new JArray(values);
                }
            }

            return selectedLayers;
        }

        /// <summary>
        /// True only for the five invalid-layer names from LayerManager, compared ignoring case.
        /// Blank input is not treated as one of them.
        /// </summary>
        private static bool IsInternalInvalidLayerRole(string layerRole)
        {
            if (string.IsNullOrWhiteSpace(layerRole))
            {
                return false;
            }

            return string.Equals(layerRole, LayerManager.InvalidFeatureLineLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(layerRole, LayerManager.InvalidExtendLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(layerRole, LayerManager.InvalidSplitLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(layerRole, LayerManager.InvalidAdjacentLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(layerRole, LayerManager.InvalidOverlapLayerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops blank entries, trims the rest and removes duplicates that differ only in case,
        /// keeping the first spelling in list order. Example: [" 1A ", "1a", ""] gives ["1A"].
        /// </summary>
        private List<string> GetSelectedSurfaceHandles()
        {
            return (SelectedSurfaceHandleIds ?? new List<string>())
                .Where(handle => !string.IsNullOrWhiteSpace(handle))
                .Select(handle => handle.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Set by SetPropertyLineSurfaceHandleId when the configuration came from the wizard.
        /// Subclasses can read it.
        /// </summary>
        protected bool _wizardProvidedPropertyLineSurfaceConfig = false;

        protected static Dictionary<string, string> ParsePropertyLineSurfaceHandleIdFromMetadata(Dictionary<string, object> metadata)
        {
            // Delegates to the shared parser, which reads the metadata entry keyed
            // PropertyLineSurfaceHandleId.
            return PropertyLineRemediationJsonParser.ParseSurfaceHandleIdFromMetadata(metadata, "PropertyLineSurfaceHandleId");
        }

        protected Dictionary<string, System.Collections.Generic.List<GeometryWrapperBase>> _initializationSurfaces;

        /// <summary>
        /// Replaces _selectedLayers and _resetMetadata with the user's picks from the layer name
        /// review. It dereferences LayerNameReviewViewModel, so the review must already have been
        /// initialized.
        /// </summary>
        public void CollectSelectedLayersFromViewModal()
        {
            _gradingFeatureLineslayerManager.LayerNameReviewViewModel
                .GetSelectedLayers(out _selectedLayers, out _resetMetadata);
        }

        /// <summary>
        /// Applies the configuration received from the wizard modal and eliminates from the lot selection requirements.
        /// </summary>
        public void ApplyWizardPayload(LayerConfiguration layerConfig)
        {
            // A null payload changes nothing, not even the tolerances. For any other payload,
            // every section except the tolerances runs only when its input is present.
            if (layerConfig is null) return;

            // — layers —
            if (layerConfig.Layers != null)
            {
                // 1. PUPULATE _selectedLayers
                Common.Managers.LayerManager.RegisterLayerJsonNames(layerConfig.Layers);

                // Keys whose lists are null or hold only empty strings are left out. Each
                // remaining value becomes a LayerModel tagged with its role key.
                var layerMap = new Dictionary<string, List<LayerModel>>();
                foreach (var layerEntry in layerConfig.Layers)
                {
                    var values = layerEntry.Value?.FindAll(l => !string.IsNullOrEmpty(l)).ToList()
                                 ?? new List<string>();
                    if (values.Any())
                        layerMap[layerEntry.Key] = values
                            .Select(value => new LayerModel(layerEntry.Key, value))
                            .ToList();
                }

                // 2. Add the invalid layers with correct labels
                var tempLayerMap = new Dictionary<string, List<LayerModel>>
                    {
                        [Common.Managers.LayerManager.InvalidFeatureLineLayerName] =
                            new List<LayerModel> { new LayerModel(Common.Managers.LayerManager.InvalidFeatureLineLayerName,
                                                                  Common.Managers.LayerManager.InvalidFeatureLineLayerName) },
                        [Common.Managers.LayerManager.InvalidExtendLayerName] =
                            new List<LayerModel> { new LayerModel(Common.Managers.LayerManager.InvalidExtendLayerName,
                                                                  Common.Managers.LayerManager.InvalidExtendLayerName) },
                        [Common.Managers.LayerManager.InvalidSplitLayerName] =
                            new List<LayerModel> { new LayerModel(Common.Managers.LayerManager.InvalidSplitLayerName,
                                                                  Common.Managers.LayerManager.InvalidSplitLayerName) },
                        [Common.Managers.LayerManager.InvalidAdjacentLayerName] =
                            new List<LayerModel> { new LayerModel(Common.Managers.LayerManager.InvalidAdjacentLayerName,
                                                                  Common.Managers.LayerManager.InvalidAdjacentLayerName) },
                        [Common.Managers.LayerManager.InvalidOverlapLayerName] =
                            new List<LayerModel> { new LayerModel(Common.Managers.LayerManager.InvalidOverlapLayerName,
                                                                  Common.Managers.LayerManager.InvalidOverlapLayerName) }
                    };

                // The five invalid layers are always added after the wizard layers, replacing any
                // wizard entry with the same key. Each holds one LayerModel whose name and value
                // are the role itself, and BuildSelectedLayerReplayJson filters them out again.
                foreach (var kv in tempLayerMap)
                    layerMap[kv.Key] = kv.Value;

                // _selectedLayers and the table model now share one dictionary instance.
                _selectedLayers = layerMap;
                _layerTableModel.AllSelectedLayers = _selectedLayers;
            }

            // — project metadata —
            if (!string.IsNullOrEmpty(layerConfig.ProjectId))
            {
                // Project ID and name are replaced only when non-empty, and each is pushed to
                // storage right after. An empty payload value therefore keeps the earlier one.
                ProjectId = layerConfig.ProjectId;
                SetProjectIdInFileOperations();
            }

            if (!string.IsNullOrEmpty(layerConfig.ProjectName))
            {
                ProjectName = layerConfig.ProjectName;
                SetProjectNameInFileOperations();
            }

            // — tolerance values —
            DocumentManager.MaxIssueLengthToFlag = layerConfig.MaxIssueLengthToFlag;
            // The tolerances are copied even when the payload has no layers, so the static
            // DocumentManager settings always take the payload's values. All three are assigned
            // before SetToleranceValuesInFileOperations reads them back.
            DocumentManager.MinIssueLengthToFlag = layerConfig.MinIssueLengthToFlag;
            DocumentManager.MaxOverlapTolerance = layerConfig.MaxOverlapTolerance;
            SetToleranceValuesInFileOperations();

            // — site —
            if (layerConfig.Layers != null &&
                layerConfig.Layers.TryGetValue(
                    Common.Managers.LayerManager.SITE_JSON_NAME, out var siteLayers) &&
                siteLayers?.Count > 0 &&
                !string.IsNullOrEmpty(siteLayers[0]))
            {
                // Only the first entry of the site layer list names the site. InitializeSiteModel
                // then finds or creates that site and makes it the selected site.
                var siteModel = new SiteModel(siteLayers[0]);
                InitializeSiteModel(siteModel);
            }

            // — selected surface —
            if (!string.IsNullOrEmpty(layerConfig.SelectedSurfaceHandleId))
            {
                // The single wizard handle replaces the whole list, dropping any earlier handles.
                SelectedSurfaceHandleIds = new List<string> { layerConfig.SelectedSurfaceHandleId };
                SetSelectedSurfaceInfoInFileOperations();
            }

            // - property line -, intentionally left at the end
            if (layerConfig.PropertyLineSurfaceHandleId != null)
            {
                // Goes through SetPropertyLineSurfaceHandleId with fromWizard set, which resolves
                // names to handles and marks the configuration as supplied by the wizard.
                SetPropertyLineSurfaceHandleId(layerConfig.PropertyLineSurfaceHandleId, fromWizard: true);
            }
        }

        /// <summary>
        /// Removes process attributes that don't have a flagid from the block lot elements before highlight error handlers.
        /// This ensures that attributes without corresponding flags are cleaned up before highlighting operations.
        /// </summary>
        /// <param name="blockLotElements">The block lot elements to clean up</param>
        protected void RemoveProcessAttributesWithoutFlagId(ref BlockLotElementsStructure blockLotElements)
        {
            // Edges without attributes are skipped. For each edge, Invalid results whose flag
            // handle no longer resolves to a database object first lose the handle. Every Invalid
            // process attribute without a handle is then removed, so the clearing step feeds the
            // removal step. Child lists are cleaned after that, and the Elevation and Extend
            // parent statuses are recomputed from their children; the ref parameter is only read
            // through Item1.
            if (blockLotElements.Item1 == null) return;

            _logger.LogOperation("RemoveProcessAttributesWithoutFlagId", "Removing process attributes without flagid before highlight error handlers");

            // removedCount adds removed process attributes plus child removals from the process
            // attribute lists and from the Split, FeatureLine, PiPoints and Site results. Removals
            // from NodesResult and OverlapResult only go into the nodes and overlaps counters.
            int removedCount = 0;
            var nodesValueRemoved = 0;
            var overlapsValueRemoved = 0;

            // Iterate through all edges in the block lot elements
            foreach (var edge in blockLotElements.Item1.OfType<EdgeWrapperBase>().Where(edge => edge?.Attributes != null))
            {
                // Remove process attributes without FlagHandleId
                if (edge.Attributes.ProcessAttributes != null)
                {
                    // First, handle OperationResults with invalid FlagHandleId (clear it if flag doesn't exist)
                    foreach (var attrByFlagId in edge.Attributes.ProcessAttributes.Where(attr =>
                                 !string.IsNullOrEmpty(attr.FlagHandleId) && attr.ActionResultType == CommonActionResultType.Invalid))
                    {
                        // Check if the flag handle exists in the database
                        if (!ObjectHelpers.TryGetObjectIdFromHandle(
                                attrByFlagId.FlagHandleId,
                                out var flagObjectId))
                        {
                            // Only the handle is cleared here. The attribute itself is removed by
                            // the step below, because it is now Invalid with an empty handle.
                            var oldFlagHandleId = attrByFlagId.FlagHandleId;
                            attrByFlagId.FlagHandleId = string.Empty;
                            GradingFeatureLinesLogger.Instance.LogOperation("RemoveProcessAttributesWithoutFlagId.ClearInvalidFlagId", "Cleared invalid FlagHandleId from ProcessAttribute that doesn't exist in database",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    { "EdgeId", edge.ObjectId.Handle.Value.ToString() },
                                    { "ProcessType", attrByFlagId.ProcessType.ToString() },
                                    { "OldFlagHandleId", oldFlagHandleId }
                                });
                        }
                    }

                    // Also check ElevationResult's children (EdgeElevation with Flags list)
                    if (edge.Attributes.ElevationResult != null)
                    {
                        // Use Value property to avoid type issues with EdgeElevations property
                        var edgeElevations = edge.Attributes.ElevationResult.Value as System.Collections.Generic.List<CommonEdgeElevation>;
                        // Only a List value is checked. EdgeElevation children with a missing flag
                        // lose their handle but stay in the list, and because they are still
                        // Invalid, the status sync below keeps the parent Invalid.
                        if (edgeElevations != null)
                        {
                            foreach (var elevationInvalid in edgeElevations.Where(e =>
                                         !string.IsNullOrEmpty(e.FlagHandleId) && e.ActionResultType == CommonActionResultType.Invalid))
                            {
                                if (!ObjectHelpers.TryGetObjectIdFromHandle(
                                        elevationInvalid.FlagHandleId,
                                        out var elevationFlagObjectId))
                                {
                                    var oldFlagHandleId = elevationInvalid.FlagHandleId;
                                    elevationInvalid.FlagHandleId = string.Empty;
                                    GradingFeatureLinesLogger.Instance.LogOperation("RemoveProcessAttributesWithoutFlagId.ClearInvalidElevationFlagId", "Cleared invalid FlagHandleId from EdgeElevation child that doesn't exist in database",
                                        new System.Collections.Generic.Dictionary<string, object>
                                        {
                                            { "EdgeId", edge.ObjectId.Handle.Value.ToString() },
                                            { "OldFlagHandleId", oldFlagHandleId }
                                        });
                                }
                            }
                        }
                    }

                    // Collect process attributes to remove (those without FlagHandleId)
                    var attributesToRemove = edge.Attributes.ProcessAttributes
                        .Where(attr => string.IsNullOrEmpty(attr.FlagHandleId) && attr.ActionResultType == CommonActionResultType.Invalid)
                        .ToList();

                    // Remove the collected attributes
                    if (attributesToRemove.Any())
                    {
                        // Removal works from the collected copy, because removing from
                        // ProcessAttributes while enumerating the query would make the enumeration
                        // throw.
                        foreach (var attr in attributesToRemove)
                        {
                            edge.Attributes.ProcessAttributes.Remove(attr);
                            removedCount++;
                        }
                    }

                    // Clean up child items in Value list that don't have FlagHandleId within each OperationResult
                    foreach (var processResult in edge.Attributes.ProcessAttributes.ToList())
                    {
                        // The loop runs over a snapshot of the remaining process attributes and
                        // cleans each one's child list. Child removals are also tallied by kind:
                        // Nodes, or Overlaps together with RightOfWaysOverlaps.
                        var removedFromValue = CleanupOperationResultValueList(processResult, edge.ObjectId.Handle.Value.ToString());
                        if (removedFromValue > 0)
                        {
                            removedCount += removedFromValue;
                            // Track which ProcessType had items removed
                            if (processResult.ProcessType == LORDETEC.Civil3D.Common.Types.ProcessType.Nodes)
                                nodesValueRemoved += removedFromValue;
                            else if (processResult.ProcessType == CommonProcessType.Overlaps ||
                                     processResult.ProcessType == CommonProcessType.RightOfWaysOverlaps)
                                overlapsValueRemoved += removedFromValue;
                        }
                    }
                }

                // Also clean up child items in specific OperationResult properties (NodesResult, OverlapResult, etc.)
                if (edge.Attributes.NodesResult != null)
                {
                    // NodesResult and OverlapResult are cleaned separately from ProcessAttributes,
                    // and removals here only add to the per-kind counters.
                    var removed = CleanupOperationResultValueList(edge.Attributes.NodesResult, edge.ObjectId.Handle.Value.ToString());
                    if (removed > 0)
                    {
                        nodesValueRemoved += removed;
                    }
                }

                if (edge.Attributes.OverlapResult != null)
                {
                    var removed = CleanupOperationResultValueList(edge.Attributes.OverlapResult, edge.ObjectId.Handle.Value.ToString());
                    if (removed > 0)
                    {
                        overlapsValueRemoved += removed;
                    }
                }

                // Clean up any other OperationResult properties that might contain items
                var allOperationResults = new[]
                {
                    edge.Attributes.SplitResult,
                    edge.Attributes.FeatureLineResult,
                    edge.Attributes.PiPointsResult,
                    edge.Attributes.SiteResult
                };

                foreach (var opResult in allOperationResults.Where(pr => pr != null))
                {
                    // The other four results only add to the total count.
                    var removed = CleanupOperationResultValueList(opResult, edge.ObjectId.Handle.Value.ToString());
                    if (removed > 0)
                    {
                        removedCount += removed;
                    }
                }

                // After cleaning up child items, sync ElevationResult parent status based on its children
                // This is needed when children are removed and parent status becomes invalid
                if (edge.Attributes.ElevationResult != null)
                {
                    // A List value is used as it is. Any other enumerable of EdgeElevation is
                    // copied, which is enough because only statuses are read.
                    List<CommonEdgeElevation>? elevationList = null;
                    var edgeElevationsList = edge.Attributes.ElevationResult.Value as System.Collections.Generic.List<CommonEdgeElevation>;
                    if (edgeElevationsList != null)
                    {
                        elevationList = edgeElevationsList;
                    }
                    else if (edge.Attributes.ElevationResult.Value is System.Collections.Generic.IEnumerable<CommonEdgeElevation> enumerableElevation)
                    {
                        elevationList = enumerableElevation.ToList();
                    }

                    // An empty or non-enumerable value leaves the parent status unchanged.
                    if (elevationList != null && elevationList.Any())
                    {
                        // Calculate parent status from remaining children
                        var calculatedStatus = CalculateParentStatusFromEdgeElevations(elevationList);

                        if (edge.Attributes.ElevationResult.ActionResultType != calculatedStatus)
                        {
                            GradingFeatureLinesLogger.Instance.LogOperation("RemoveProcessAttributesWithoutFlagId.SyncElevationStatus",
                                $"Syncing ElevationResult parent status from {edge.Attributes.ElevationResult.ActionResultType} to {calculatedStatus}",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    { "EdgeId", edge.ObjectId.Handle.Value },
                                    { "OldStatus", edge.Attributes.ElevationResult.ActionResultType.ToString() },
                                    { "NewStatus", calculatedStatus.ToString() },
                                    { "ChildrenCount", elevationList.Count }
                                });

                            // Example: children with Invalid and one other status leave the parent
                            // Invalid, whatever it was before. When no child is Invalid, the
                            // parent takes the most frequent child status.
                            edge.Attributes.ElevationResult.ActionResultType = calculatedStatus;
                        }
                    }
                }

                // After cleaning up child items, sync ExtendResult parent status based on its children
                if (edge.Attributes.ExtendResult != null)
                {
                    // ExtendResult children are not cleaned in this pass. Only the parent status
                    // is brought in line with them, by the same rule as for elevations.
                    List<CommonEdgeExtension>? extendList = null;
                    var edgeExtensionsList = edge.Attributes.ExtendResult.Value as System.Collections.Generic.List<CommonEdgeExtension>;
                    if (edgeExtensionsList != null)
                    {
                        extendList = edgeExtensionsList;
                    }
                    else if (edge.Attributes.ExtendResult.Value is System.Collections.Generic.IEnumerable<CommonEdgeExtension> enumerableExtension)
                    {
                        extendList = enumerableExtension.ToList();
                    }

                    if (extendList != null && extendList.Any())
                    {
                        // Calculate parent status from remaining children
                        var calculatedStatus = CalculateParentStatusFromEdgeExtensions(extendList);

                        if (edge.Attributes.ExtendResult.ActionResultType != calculatedStatus)
                        {
                            GradingFeatureLinesLogger.Instance.LogOperation("RemoveProcessAttributesWithoutFlagId.SyncExtendStatus",
                                $"Syncing ExtendResult parent status from {edge.Attributes.ExtendResult.ActionResultType} to {calculatedStatus}",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    { "EdgeId", edge.ObjectId.Handle.Value },
                                    { "OldStatus", edge.Attributes.ExtendResult.ActionResultType.ToString() },
                                    { "NewStatus", calculatedStatus.ToString() },
                                    { "ChildrenCount", extendList.Count }
                                });

                            edge.Attributes.ExtendResult.ActionResultType = calculatedStatus;
                        }
                    }
                }
            }

            // Summarizes the three counters for the whole structure.
            _logger.LogOperation("RemoveProcessAttributesWithoutFlagId.Complete",
                $"Removed {removedCount} process attributes, {nodesValueRemoved} nodes from Value list, and {overlapsValueRemoved} overlaps from Value list without flagid",
                new Dictionary<string, object>
                {
                    { "TotalRemoved", removedCount },
                    { "NodesValueRemoved", nodesValueRemoved },
                    { "OverlapsValueRemoved", overlapsValueRemoved }
                });
        }

        /// <summary>
        /// Removes process attributes from the dictionary that don't have a flagid.
        /// This ensures that attributes without corresponding flags are cleaned up before JSON serialization.
        /// </summary>
        /// <param name="blockLotObjectsDict">The block lot objects dictionary to clean up</param>
        protected void RemoveProcessAttributesWithoutFlagIdFromDictionary(Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            // Applies the same cleanup to each non-null geometry list in the dictionary, with two
            // differences. Top-level process attributes and elevation children are not checked
            // against the database, so only results whose handle is already empty are removed at
            // that level. Status syncs are not logged.
            if (blockLotObjectsDict == null) return;

            _logger.LogOperation("RemoveProcessAttributesWithoutFlagIdFromDictionary", "Removing process attributes without flagid from dictionary before JSON export");

            int removedCount = 0;
            int nodesValueRemoved = 0;
            int overlapsValueRemoved = 0;

            // Iterate through all geometry categories in the dictionary
            foreach (var category in blockLotObjectsDict.Values.Where(category => category != null))
            {
                // Iterate through all geometries in each category
                foreach (var edge in category.OfType<EdgeWrapperBase>().Where(edge => edge?.Attributes != null))
                {
                    // Remove process attributes without FlagHandleId
                    if (edge.Attributes.ProcessAttributes != null)
                    {
                        // Collect process attributes to remove (those without FlagHandleId)
                        var attributesToRemove = edge.Attributes.ProcessAttributes
                            .Where(attr => string.IsNullOrEmpty(attr.FlagHandleId) && attr.ActionResultType == CommonActionResultType.Invalid)
                            .ToList();

                        // Remove the collected attributes
                        if (attributesToRemove.Any())
                        {
                            foreach (var attr in attributesToRemove)
                            {
                                edge.Attributes.ProcessAttributes.Remove(attr);
                                removedCount++;
                            }
                        }

                        // Clean up child items in Value list that don't have FlagHandleId within each OperationResult
                        foreach (var processResult in edge.Attributes.ProcessAttributes.ToList())
                        {
                            // Same snapshot iteration as in the structure version. Child removals
                            // add to the total and to the per-kind counters for nodes and
                            // overlaps.
                            var removedFromValue = CleanupOperationResultValueList(processResult, edge.ObjectId.Handle.Value.ToString());
                            if (removedFromValue > 0)
                            {
                                removedCount += removedFromValue;
                                // Track which ProcessType had items removed
                                if (processResult.ProcessType == LORDETEC.Civil3D.Common.Types.ProcessType.Nodes)
                                    nodesValueRemoved += removedFromValue;
                                else if (processResult.ProcessType == CommonProcessType.Overlaps ||
                                         processResult.ProcessType == CommonProcessType.RightOfWaysOverlaps)
                                    overlapsValueRemoved += removedFromValue;
                            }
                        }
                    }

                    // Also clean up child items in specific OperationResult properties
                    if (edge.Attributes.NodesResult != null)
                    {
                        // As in the structure version, NodesResult and OverlapResult removals only
                        // reach the per-kind counters.
                        var removed = CleanupOperationResultValueList(edge.Attributes.NodesResult, edge.ObjectId.Handle.Value.ToString());
                        if (removed > 0)
                        {
                            nodesValueRemoved += removed;
                        }
                    }

                    if (edge.Attributes.OverlapResult != null)
                    {
                        var removed = CleanupOperationResultValueList(edge.Attributes.OverlapResult, edge.ObjectId.Handle.Value.ToString());
                        if (removed > 0)
                        {
                            overlapsValueRemoved += removed;
                        }
                    }

                    // Clean up any other OperationResult properties that might contain items
                    var allOperationResults = new[]
                    {
                    edge.Attributes.SplitResult,
                    edge.Attributes.FeatureLineResult,
                    edge.Attributes.PiPointsResult,
                    edge.Attributes.SiteResult
                };

                    foreach (var opResult in allOperationResults.Where(pr => pr != null))
                    {
                        var removed = CleanupOperationResultValueList(opResult, edge.ObjectId.Handle.Value.ToString());
                        if (removed > 0)
                        {
                            removedCount += removed;
                        }
                    }

                    // After cleaning up child items, sync ElevationResult parent status based on its children
                    // This is needed when children are removed and parent status becomes invalid
                    if (edge.Attributes.ElevationResult != null)
                    {
                        // Handle both List<EdgeElevation> and other IEnumerable<EdgeElevation> types
                        List<CommonEdgeElevation>? elevationList = null;
                        var edgeElevationsList = edge.Attributes.ElevationResult.Value as System.Collections.Generic.List<CommonEdgeElevation>;
                        if (edgeElevationsList != null)
                        {
                            elevationList = edgeElevationsList;
                        }
                        else if (edge.Attributes.ElevationResult.Value is System.Collections.Generic.IEnumerable<CommonEdgeElevation> enumerableElevation)
                        {
                            elevationList = enumerableElevation.ToList();
                        }

                        if (elevationList != null && elevationList.Any())
                        {
                            // Calculate parent status from remaining children
                            var calculatedStatus = CalculateParentStatusFromEdgeElevations(elevationList);

                            if (edge.Attributes.ElevationResult.ActionResultType != calculatedStatus)
                            {
                                // The status is corrected here without a log entry, unlike in the
                                // structure version.
                                edge.Attributes.ElevationResult.ActionResultType = calculatedStatus;
                            }
                        }
                    }

                    // After cleaning up child items, sync ExtendResult parent status based on its children
                    // This is needed when children are removed and parent status becomes invalid
                    if (edge.Attributes.ExtendResult != null)
                    {
                        List<CommonEdgeExtension>? extendList = null;
                        var edgeExtensionsList = edge.Attributes.ExtendResult.Value as System.Collections.Generic.List<CommonEdgeExtension>;
                        if (edgeExtensionsList != null)
                        {
                            extendList = edgeExtensionsList;
                        }
                        else if (edge.Attributes.ExtendResult.Value is System.Collections.Generic.IEnumerable<CommonEdgeExtension> enumerableExtension)
                        {
                            extendList = enumerableExtension.ToList();
                        }

                        if (extendList != null && extendList.Any())
                        {
                            // Calculate parent status from remaining children
                            var calculatedStatus = CalculateParentStatusFromEdgeExtensions(extendList);

                            if (edge.Attributes.ExtendResult.ActionResultType != calculatedStatus)
                            {
                                // Same silent correction for the extension children's parent
                                // status.
                                edge.Attributes.ExtendResult.ActionResultType = calculatedStatus;
                            }
                        }
                    }
                }
            }

            _logger.LogOperation("RemoveProcessAttributesWithoutFlagIdFromDictionary.Complete",
                $"Removed {removedCount} process attributes, {nodesValueRemoved} nodes from Value list, and {overlapsValueRemoved} overlaps from Value list without flagid",
                new Dictionary<string, object>
                {
                    { "TotalRemoved", removedCount },
                    { "NodesValueRemoved", nodesValueRemoved },
                    { "OverlapsValueRemoved", overlapsValueRemoved }
                });
        }

        /// <summary>
        /// Cleans up child items in the Value list of an OperationResult that don't have FlagHandleId.
        /// Also clears FlagHandleId for items that don't exist in the database.
        /// </summary>
        /// <param name="operationResult">The OperationResult to clean up</param>
        /// <param name="edgeId">The edge ID for logging purposes</param>
        /// <returns>Number of items removed</returns>
        private int CleanupOperationResultValueList(OperationResult operationResult, string edgeId)
        {
            // Returns the number of removed children, not counting children whose handle was only
            // cleared. A null result, or a Value that is not an enumerable of OperationResult,
            // returns 0 and is left untouched.
            if (operationResult == null) return 0;

            // Try to get the Value as a list of OperationResult
            List<OperationResult>? valueList = null;

            // Check if Value is already a List<OperationResult>
            if (operationResult.Value is System.Collections.Generic.List<OperationResult> operationResultList)
            {
                // A List value is cleaned in place. Any other enumerable is copied, and the copy
                // replaces Value only when something is removed.
                valueList = operationResultList;
            }
            else if (operationResult.Value is System.Collections.Generic.IEnumerable<OperationResult> enumerable)
            {
                valueList = enumerable.ToList();
            }

            if (valueList == null) return 0;

            // First, clear FlagHandleId for items that reference non-existent flags
            int invalidFlagIdsCleared = 0;

            // Invalid children whose handle does not resolve lose it, which makes them candidates
            // for removal below in the same call.
            foreach (var item in valueList.Where(item => !string.IsNullOrEmpty(item.FlagHandleId) && item.ActionResultType == CommonActionResultType.Invalid))
            {
                // Check if the flag handle exists in the database
                if (!ObjectHelpers.TryGetObjectIdFromHandle(
                        item.FlagHandleId,
                        out var flagObjectId))
                {
                    var oldFlagHandleId = item.FlagHandleId;
                    item.FlagHandleId = string.Empty;
                    invalidFlagIdsCleared++;
                    GradingFeatureLinesLogger.Instance.LogOperation("RemoveProcessAttributesWithoutFlagId.CleanupValueList.ClearInvalidFlagId", "Cleared invalid FlagHandleId that doesn't exist in database",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "EdgeId", edgeId },
                            { "ProcessType", operationResult.ProcessType.ToString() },
                            { "OldFlagHandleId", oldFlagHandleId }
                        });
                }
            }

            // Now remove items without FlagHandleId (Invalid only), including special cases
            // Don't remove items that are part of RightOfWays overlap data:
            // 1. OverlapSegmentDto values (they have custom calculations that would break)
            // 2. Valid status items without FlagHandleId (they're part of the valid RightOfWays structure)
            var itemsToRemove = valueList
                .Where(item =>
                    string.IsNullOrEmpty(item.FlagHandleId) &&
                    item.ActionResultType == CommonActionResultType.Invalid && // Only check Invalid status
                    !(item.Value is OverlapSegmentDto))  // Don't remove OverlapSegmentDto items (have custom calculations)
                .ToList();

            // Items whose Value is an OverlapSegmentDto are kept even when Invalid without a
            // handle. Example: children [Invalid without handle, two of status A] lose one item,
            // and the parent becomes A. If the only child is removed, the parent becomes None.
            if (itemsToRemove.Any())
            {
                GradingFeatureLinesLogger.Instance.LogOperation("RemoveProcessAttributesWithoutFlagId.CleanupValueList",
                    $"Removing {itemsToRemove.Count} Invalid items without FlagHandleId from {operationResult.ProcessType} Value list on edge {edgeId} (cleared {invalidFlagIdsCleared} invalid FlagHandleIds)",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "EdgeId", edgeId },
                        { "ProcessType", operationResult.ProcessType.ToString() },
                        { "ItemsToRemove", itemsToRemove.Count },
                        { "InvalidFlagIdsCleared", invalidFlagIdsCleared },
                        { "TotalItemsBefore", valueList.Count }
                    });

                foreach (var item in itemsToRemove)
                {
                    valueList.Remove(item);
                }

                // Update the Value property with cleaned list
                operationResult.Value = valueList;

                // Sync OperationResult.ActionResultType based on remaining children
                // If no children remain, set to None. Otherwise, sync from children.
                operationResult.ActionResultType = valueList.Count == 0
                    ? CommonActionResultType.None
                    : CalculateParentStatusFromChildren(valueList);

                return itemsToRemove.Count;
            }

            return 0;
        }

        /// <summary>
        /// Calculates the parent status from a list of OperationResult children.
        /// Invalid wins if present; otherwise the most common status is returned.
        /// </summary>
        /// <param name="children">List of OperationResult objects to calculate status from</param>
        /// <returns>The calculated parent status</returns>
        private CommonActionResultType CalculateParentStatusFromChildren(System.Collections.Generic.List<OperationResult> children)
        {
            // Example: statuses A, A, B with no Invalid give A. Any Invalid among the children
            // gives Invalid, and a null or empty list gives None.
            if (children == null || !children.Any())
            {
                return CommonActionResultType.None;
            }

            // If any child is Invalid, parent is Invalid
            if (children.Any(c => c.ActionResultType == CommonActionResultType.Invalid))
            {
                return CommonActionResultType.Invalid;
            }

            // Otherwise, set based on most common status among children
            var statusCounts = children.GroupBy(c => c.ActionResultType)
                .ToDictionary(g => g.Key, g => g.Count());

            // No children - return None
            if (statusCounts.Count == 0)
            {
                return CommonActionResultType.None;
            }

            // Return the most common status
            return statusCounts
                .OrderByDescending(kvp => kvp.Value)
                .First()
                .Key;
        }

        /// <summary>
        /// Calculates the parent status from a list of EdgeElevation children.
        /// Invalid wins if present; otherwise the most common status is returned.
        /// </summary>
        /// <param name="children">List of EdgeElevation objects to calculate status from</param>
        /// <returns>The calculated parent status</returns>
        private CommonActionResultType CalculateParentStatusFromEdgeElevations(System.Collections.Generic.List<CommonEdgeElevation> children)
        {
            // Same rule as CalculateParentStatusFromChildren, applied to EdgeElevation statuses.
            if (children == null || !children.Any())
            {
                return CommonActionResultType.None;
            }

            // If any child is Invalid, parent is Invalid
            if (children.Any(c => c.ActionResultType == CommonActionResultType.Invalid))
            {
                return CommonActionResultType.Invalid;
            }

            // Otherwise, set based on most common status among children
            var statusCounts = children.GroupBy(c => c.ActionResultType)
                .ToDictionary(g => g.Key, g => g.Count());

            // No children - return None
            if (statusCounts.Count == 0)
            {
                return CommonActionResultType.None;
            }

            // Return the most common status
            return statusCounts
                .OrderByDescending(kvp => kvp.Value)
                .First()
                .Key;
        }

        /// <summary>
        /// Calculates the parent status from a list of EdgeExtension children.
        /// Invalid wins if present; otherwise the most common status is returned.
        /// </summary>
        /// <param name="children">List of EdgeExtension objects to calculate status from</param>
        /// <returns>The calculated parent status</returns>
        private CommonActionResultType CalculateParentStatusFromEdgeExtensions(System.Collections.Generic.List<CommonEdgeExtension> children)
        {
            // Same rule again, applied to EdgeExtension statuses, and used only for ExtendResult.
            if (children == null || !children.Any())
            {
                return CommonActionResultType.None;
            }

            // If any child is Invalid, parent is Invalid
            if (children.Any(c => c.ActionResultType == CommonActionResultType.Invalid))
            {
                return CommonActionResultType.Invalid;
            }

            // Otherwise, set based on most common status among children
            var statusCounts = children.GroupBy(c => c.ActionResultType)
                .ToDictionary(g => g.Key, g => g.Count());

            // No children - return None
            if (statusCounts.Count == 0)
            {
                return CommonActionResultType.None;
            }

            // Return the most common status
            return statusCounts
                .OrderByDescending(kvp => kvp.Value)
                .First()
                .Key;
        }

        /// <summary>
        /// Highlights lot lines that overlap another layer's features. Builds the
        /// comparison set from every non-lot_line layer.
        /// </summary>
        protected void HighlightCrossLayerLotLineOverlaps(ref BlockLotElements blockLotElements, bool displayFlags)
        {
            // Nothing runs when there are no lot lines or when no other layer has geometry. Each
            // non-empty layer other than the lot-line key, compared ignoring case, adds all its
            // geometries to one comparison list.
            var lotLines = blockLotElements?.LotLines?.Item1;
            if (lotLines == null || lotLines.Count == 0) return;

            var otherLayerGeometries = new List<GeometryWrapperBase>();
            foreach (var layerEntry in blockLotElements.GetAllLayerElements())
            {
                if (string.Equals(layerEntry.Key, LayerManager.LOTLINE_JSON_NAME, StringComparison.OrdinalIgnoreCase)) continue;
                var geoms = layerEntry.Value?.Item1;
                if (geoms != null && geoms.Count > 0) otherLayerGeometries.AddRange(geoms);
            }

            if (otherLayerGeometries.Count == 0) return;

            try
            {
                // A fresh LayerManager is built from the current document's database and editor.
                // The shared label manager is passed to the handler along with the lot lines and
                // the comparison list.
                var layerManager = new LayerManager(_document?.Database, _document?.Editor);
                var handler = new CrossLayerOverlapErrorHandler(
                    _document?.Editor,
                    layerManager,
                    _labelManager,
                    lotLines,
                    otherLayerGeometries,
                    displayFlags);

                // CanRun can skip the pass without raising an error.
                if (!handler.CanRun()) return;

                handler.Execute();
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a failed overlap pass does not stop the
                // caller's remaining steps.
                _logger.LogError("GradingFeaturesLinesWorkBase.HighlightCrossLayerLotLineOverlaps",
                    "Cross-layer lot-line overlap pass failed", ex,
                    new Dictionary<string, object> { { "DocumentName", _document?.Name } });
            }
        }

        /// <summary>
        /// Clears overlap attributes and overlap operation results before the overlap check.
        /// This prevents old overlap metadata from surviving when the current file has no overlaps.
        /// </summary>
        protected void ResetOverlapAttributesAndOperations(List<GeometryWrapperBase> lotLines)
        {
            // Only edges are touched, and other geometry types in the list are ignored. Each edge
            // with attributes gets a new, empty Overlaps result before the overlap check runs.
            if (lotLines == null) return;

            _logger.LogOperation("ResetOverlapAttributesAndOperations",
                "Resetting overlap attributes and operations before the overlap check");

            foreach (var edge in lotLines.OfType<EdgeWrapperBase>())
            {
                if (edge?.Attributes != null)
                {
                    edge.Attributes.OverlapResult =
                        new OperationResult(LORDETEC.Civil3D.Common.Types.ProcessType.Overlaps);
                }

                if (edge != null)
                {
                    if (edge.OverlappingSegments != null)
                    {
                        // Clearing empties the existing list instance, so any other holder of the
                        // same list also sees it empty. A missing list is created instead.
                        edge.OverlappingSegments.Clear();
                    }
                    else
                    {
                        edge.OverlappingSegments = new System.Collections.Generic.List<global::Dtos.OverlapSegmentDto>();
                    }
                }
            }
        }
    }
}
