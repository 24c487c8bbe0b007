/*
 * Base class for grading feature line checks in Civil 3D: it wires up shared services, loads
 * earlier results and exposes a Check delegate that runs the subclass's ExecuteAction. The
 * constructor hands the document active at that moment to the JSON and initialization services.
 * InitializeValues must then be called with a document; it creates the per-document managers,
 * starts layer validation, reads the previous JSON results, restores tolerances and extracts
 * earlier edge attributes. After that, callers collect the selected layers and subclasses build
 * block and lot elements through the protected helpers. RunCheckReviewAsync then opens the review
 * on the objects recorded by SetupLotLinesEventsAndUpdateDictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Autodesk.Civil.DatabaseServices;
using AutoCADApp = Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Utils;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Contracts;
using LORDETEC.Civil3D.Core;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Cancellation.Checks;

namespace LORDETEC.Civil3D.Common.Commands.Base
{
    public abstract class BaseGradingCheckCommand : IBaseGradingCheckCommand
    {
        protected Editor _editor;
        protected AutoCADApp.Document _document;
        protected GradingFeatureLinesLogger _logger;

        protected readonly IProgressReportingService _progressService;
        protected readonly JsonOperationsService _jsonService;
        protected readonly ValidationService _validationService;
        protected readonly EventSetupService _eventSetupService;
        protected readonly BlockLotElementsInitializationService _initializationService;

        protected GradingFeatureLinesLayerManager _layerManager;
        protected SiteManager _siteManager;
        protected LabelManager _labelManager;
        protected GradingFeatureLinesErrorHandler _errorHandler;
        protected LayerTableModel _layerTableModel;
        /// <summary>
        /// Filled by CollectSelectedLayersFromViewModal and read by
        /// InitializeBlockLotElementsWithAttributes, so collection must happen first; the field is
        /// null until then.
        /// </summary>
        protected Dictionary<string, List<LayerModel>> _selectedLayers;
        protected bool _resetMetadata;
        /// <summary>
        /// Edge attributes from the previous JSON results, set in InitializeValues.
        /// </summary>
        protected List<SimplifiedEdgeAttributes> _attributes;
        /// <summary>
        /// Starts empty in InitializeValues and is replaced by
        /// SetupLotLinesEventsAndUpdateDictionary; RunCheckReviewAsync hands whichever dictionary
        /// is current to the review manager.
        /// </summary>
        protected Dictionary<string, List<GeometryWrapperBase>> _blockLotObjectsDict;
        protected GradingFeatureLinesPreparationReviewManager _preperationManager;
        /// <summary>
        /// Null until InitializeValues assigns RunCheck; the public Check setter can swap in
        /// another action.
        /// </summary>
        private Action _check;
        /// <summary>
        /// Each read returns a new one-element array holding the default ProcessType value;
        /// subclasses override it to name the checks they run.
        /// </summary>
        public virtual ProcessType[] ProcessTypes => new ProcessType[1];
        public abstract void ExecuteAction();

        /// <summary>
        /// The JSON and initialization services receive DocumentManager.ActiveDocument at
        /// construction time. An instance built while another drawing is active therefore gets that
        /// drawing's document and editor, not the one later passed to InitializeValues.
        /// </summary>
        protected BaseGradingCheckCommand()
        {
            _logger = GradingFeatureLinesLogger.Instance;

            _progressService = new ProgressReportingService();
            _jsonService = new JsonOperationsService(DocumentManager.ActiveDocument);
            _validationService = new ValidationService(_progressService);
            _eventSetupService = new EventSetupService(_progressService, _jsonService);
            _initializationService = new BlockLotElementsInitializationService(
                DocumentManager.ActiveDocument.Editor,
                DocumentManager.ActiveDocument,
                _progressService
            );
        }

        public Action Check
        {
            get => _check;
            set => _check = value;
        }

        public string ProjectId { get; set;  }

        public string ProjectName { get; set;  }

        public List<string> SelectedSurfaceHandleIds { get; set; } = new List<string>();

        public void InitializeValues(AutoCADApp.Document doc)
        {
            _document = doc;
            _editor = doc.Editor;

            // Managers are recreated on every call, so re-initializing with another document
            // discards earlier layer, site, label and error state.
            _layerManager = new GradingFeatureLinesLayerManager(this);
            _siteManager = new SiteManager();
            _labelManager = new LabelManager(doc.Database, doc.Editor);
            _errorHandler = new GradingFeatureLinesErrorHandler(doc.Editor, doc.Database);
            _layerTableModel = new LayerTableModel();
            _blockLotObjectsDict = new Dictionary<string, List<GeometryWrapperBase>>();

            _logger.LogOperation("RunCheckForLayersRequirementsAsync", "Starting layer requirements validation");
            // The returned task is not awaited; InitializeValues continues to the JSON read as
            // soon as the call returns.
            RunCheckForLayersRequirementsAsync();

            _logger.LogOperation("RunGradingFeatureLinesFilePreparationChecker", "Starting grading feature lines processing");

            _logger.LogOperation("ReadFromJson", "Reading previous results from JSON file");
            var previousData = ReadFromJson();

            _jsonService.RestoreToleranceValuesFromMetadata();

            _logger.LogOperation("ExtractPreviousAttributes", "Extracting attributes from previous data");
            _attributes = ExtractPreviousAttributes(previousData);

            // Assigned last, so Check only becomes runnable after the previous results and
            // attributes are loaded.
            _check = RunCheck;
        }


        /// <summary>
        /// Reads the previous results from the JSON file using JsonOperationsService.
        /// </summary>
        public virtual GradingFeatureLineData ReadFromJson()
        {
            return _jsonService.ReadFromJson();
        }

        public virtual Task RunCheckForLayersRequirementsAsync()
        {
            try
            {

                _logger.LogOperation("RunCheckForLayersRequirementsAsync.Start", 
                    "Starting asynchronous layer requirements validation", new Dictionary<string, object>
                        {
                            { "ExecutionContext", "UI Task" }
                        });

                // The layer check runs through AsyncTask's UI-started operation, the same pattern
                // used for the layer name review and the check review.
                var task = new AsyncTask(CheckForObjectsLayerValidity);

                _logger.LogOperation("RunCheckForLayersRequirementsAsync.TaskCreated", 
                    "Layer requirements validation task created", new Dictionary<string, object>
                        {
                            { "TaskType", "AsyncTask" },
                            { "DelegateMethod", nameof(CheckForObjectsLayerValidity) },
                            { "ExecutionMode", "WithUI" }
                        });

                // Errors thrown while creating or starting the UI task are logged, echoed to the
                // command line and rethrown; a fault inside the returned task is not caught here.
                return task.OnStartOperationWithUIAsync();
            }
            catch (System.Exception ex)
            {
                _logger.LogError(GetType().Name, "Failed to check for layers requirements for lines processing",
                    ex, new Dictionary<string, object>
                    {
                        { "FailurePoint", nameof(RunCheckForLayersRequirementsAsync) },
                        { "Exception", ex.GetType().Name }
                    });

                _editor?.WriteMessage($"\n{"Failed to check for layers requirements for lines processing"}: {ex.Message}\n");

                GradingFeatureLinesLogger.Debug(GetType().Name, "Failed to check for layers requirements for lines processing", ex);
                throw;
            }



        }

        public virtual List<SimplifiedEdgeAttributes> ExtractPreviousAttributes(GradingFeatureLineData previousData)
        {
            return _jsonService.ExtractPreviousAttributes(previousData);
        }

        public Task RunInitializeLayerNameReviewAsync()
        {
            try
            {
                // When the layer manager cannot execute, nothing starts and an already completed
                // task is returned.
                if (_layerManager.CanExecute)
                {
                    //Reset Review Modal and re-do everything
                    _layerManager.ValidateFeatureLineToolViewModel = null;
                        
                    var task = new AsyncTask(InitializeLayerNameReview);
                    return task.OnStartOperationWithUIAsync();

                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError("GradingFeatureLines2DWork", "Failed to initialize selected layers for lines processing", ex);

                _editor?.WriteMessage($"\n{"Failed to initialize selected layers for lines processing"}: {ex.Message}\n");

                GradingFeatureLinesLogger.Debug("GradingFeatureLines2DWork", "Failed to initialize selected layers for lines processing", ex);

                
                throw;
            }

            return Task.CompletedTask;

        }


        /// <summary>
        /// Prepares selected surface info for serialization and pass to json writing service
        /// </summary>
        public void SetSelectedSurfaceInfoInFileOperations()
        {
            // A null or empty list skips the write. Unlike the run methods, this method logs a
            // failure and swallows it.
            if (SelectedSurfaceHandleIds?.Any() == true)
            {
                try
                {
                    _jsonService.SetSelectedSurfaceInfo(SelectedSurfaceHandleIds);
                    _logger.LogOperation("SetSelectedSurfaceInfoInFileOperations.Success", 
                        "Selected surface info successfully stored in JSON", new Dictionary<string, object>{{"SelectedSurfaceHandleIds",SelectedSurfaceHandleIds}});
                }
                catch (System.Exception ex)
                {
                    _logger.LogError("SetSelectedSurfaceInfoInFileOperations.Error", 
                        "Failed to set selected surface info in JSON", ex, new Dictionary<string, object>{{"SelectedSurfaceHandleIds",SelectedSurfaceHandleIds}});
                }
            }
        }

        /// <summary>
        /// Prepares project name for serialization and pass to json writing service
        /// </summary>
        public void SetProjectNameInFileOperations()
        {
            _jsonService.SetProjectName(ProjectName);
        }

        public void SetProjectIdInFileOperations()
        {
            // Set the persistent file ID for the current document
            if (!string.IsNullOrEmpty(ProjectId))
            {
                // Reached only for a non-empty id, so a blank ProjectId leaves the document's
                // persistent id untouched; note it targets the active document, not _document.
                PersistentFileIdService.SetPersistentFileId(DocumentManager.ActiveDocument, ProjectId);
            }
        }

        /// <summary>
        /// Prepares tolerance values for serialization and pass to json writing service
        /// </summary>
        public void SetToleranceValuesInFileOperations()
        {
            // Values come from the static DocumentManager settings at call time, passed in the
            // order max length, min length, overlap tolerance.
            _jsonService.SetToleranceValues(
                DocumentManager.MaxIssueLengthToFlag, 
                DocumentManager.MinIssueLengthToFlag, 
                DocumentManager.MaxOverlapTolerance);
        }

        /// <summary>
        /// Prepares property line surface handles for serialization and pass to json writing service
        /// </summary>
        public void SetPropertyLineSurfaceHandleId(Dictionary<string, string> surfaceNameOrHandleByLayer)
        {
            _jsonService.SetPropertyLineSurfaceHandleId(surfaceNameOrHandleByLayer);
        }

        /// <summary>
        /// Collect all selected layers from review modal
        /// </summary>
        public void CollectSelectedLayersFromViewModal()
        {
            // Both out arguments overwrite the fields, including _resetMetadata, which the next
            // block and lot initialization passes on.
            _layerManager.LayerNameReviewViewModel.GetSelectedLayers(out _selectedLayers, out _resetMetadata);
        }

        private void InitializeLayerNameReview()
        {
            _layerManager.InitializeLayersReviewModal();
        }

        protected (BlockLotElements blockLotElements, Dictionary<string, List<GeometryWrapperBase>> initializedLOT, Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict, GeometryObjectsProcessor geoProcessor) InitializeBlockLotElementsWithAttributes()
        {
            // Returns the service's tuple as is: the built elements, the initialized lot geometry,
            // the block and lot object dictionary and the geometry processor.
            return _initializationService.InitializeBlockLotElementsWithAttributes(
                _selectedLayers,
                _attributes,
                _resetMetadata,
                _siteManager,
                _layerTableModel
            );
        }

        protected GraphWrapper ComputeNodeAdjacency(ref BlockLotElements blockLotElements)
        {
            // blockLotElements is passed by ref, so the validation service may replace the
            // caller's variable.
            return _validationService.ComputeNodeAdjacency(ref blockLotElements);
        }

        protected void HighlightErrors(ref global::Dtos.BlockLotElementsStructure blockLotElements, ProcessType errorType, bool displayFlags)
        {
            _validationService.HighlightErrors(ref blockLotElements, errorType, displayFlags, _errorHandler);
        }

        public SiteModel InitializeSiteModel(SiteModel selectedSiteModel)
        {
            // Looks the site up by the model's name and creates it when absent. When a site
            // results, its ObjectId is written back into the same model, which is also the return
            // value.
            var site = _siteManager.GetSite(selectedSiteModel?.Name) ??
                       _siteManager.CreateSite(selectedSiteModel?.Name);
            if (site != null)
            {
                selectedSiteModel.ObjectId = site.ObjectId;
                // The site also becomes the site manager's selection for later steps.
                _siteManager.SelectedSite = site;
            }
            return selectedSiteModel;
        }

        protected void SendProgress(string message, int percentage)
        {
            _progressService.SendProgress(message, percentage);
        }

        /// <summary>
        /// A call with only a name and a percentage binds to the two-parameter overload above,
        /// since C# prefers the overload without optional parameters.
        /// </summary>
        protected void SendProgress(string taskName, int percentage, Dictionary<string, object> extraData = null)
        {
            _progressService.SendProgress(taskName, percentage, extraData);
        }
        protected void SetupLotLinesEventsAndUpdateDictionary(ref BlockLotElements blockLotElements, Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            _eventSetupService.SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, blockLotObjectsDict);
            // Must run before RunCheckReviewAsync, or the review manager receives the empty
            // dictionary created in InitializeValues.
            _blockLotObjectsDict = blockLotObjectsDict; // Keep local reference for compatibility
        }

        public Task RunCheckReviewAsync()
        {
            try
            {
                // A new review manager is built on every call, reading this command and the
                // current object dictionary.
                _preperationManager = new GradingFeatureLinesPreparationReviewManager(this, _blockLotObjectsDict);

                var task = new AsyncTask(_preperationManager.InitializeReviewViewModel);
                return task.OnStartOperationWithUIAsync();
            }
            catch (System.Exception ex)
            {
                _logger.LogError("GradingFeatureLines2DWork", "Failed to initialize 2d linework review modal", ex);

                _editor?.WriteMessage($"\n{"Failed to initialize 2d linework review modal"}: {ex.Message}\n");

                GradingFeatureLinesLogger.Debug("GradingFeatureLines2DWork", "Failed to initialize 2d linework review modal", ex);

                throw;
            }
        }

        // Runs the command's action inside a cancellation run for the document
        private void RunCheck()
        {
            // The using block disposes the cancellation run whether ExecuteAction returns or
            // throws.
            using (ChecksCancellation.BeginRun(_document, null))
            {
                ExecuteAction();
            }
        }

        private void CheckForObjectsLayerValidity()
        {
            // Runs as the delegate of the UI task started in RunCheckForLayersRequirementsAsync.
            _layerManager.CheckForLayerValidity();
        }
    }
}
