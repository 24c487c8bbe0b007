/*
 * Drives a WebView2 dialog in which a user picks layers, surfaces, a site and tolerance values
 * before a grading check or grading run, and passes those picks on to whichever collaborator a
 * derived class has set. OnLoaded restores saved tolerances, then hands the page JSON lists of
 * names, project details and process types as script host objects. OnSave takes the page's reply
 * and applies its settings to DocumentManager and the collaborator. It then rebuilds the
 * selected-layer table, runs the 2D or 3D workflow chosen by the derived class, and removes the
 * host objects. Commands read the result through GetSelectedLayers, and the check-navigation
 * methods step through process types in execution order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Types;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using ProcessType = LORDETEC.Civil3D.Common.Types.ProcessType;
using WebSocketServerManager = Core.WebSocketServerManager;

using Autodesk.AutoCAD.DatabaseServices;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels.Base
{
    /// <summary>
    /// Base view model for layer name review operations that can be shared across different Civil3D and AutoCAD commands
    /// </summary>
    public abstract class BaseLayerNameReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared logger instance; errors logged through it are rethrown in OnLoaded and OnSave,
        /// but only logged in RestoreDocumentManagerFromExistingJson.
        /// </summary>
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        #region Protected Fields
        /// <summary>
        /// Table that OnSave fills: ProcessLayerConfiguration copies the trim settings into it,
        /// ProcessLayerSelections replaces its AllSelectedLayers, and AddInvalidLayers adds to that
        /// map; GetSelectedLayers hands the map out.
        /// </summary>
        protected LayerTableModel _selectedLayers;
        protected List<LayerModel> _layers;
        protected List<LayerModel> _surfaceLayers;
        protected List<LayerModel> _corridorFeatureLineLayers;
        protected List<LayerModel> _existingBlockReferenceLayers;
        protected List<SiteModel> _sites;

        /// <summary>
        /// Raw reply from the page, keyed by the page's JSON names with a list of chosen values per
        /// key; blank values are kept here and are filtered out only when ProcessLayerSelections
        /// builds LayerModel entries.
        /// </summary>
        protected Dictionary<string, List<string>> _selectedLayersFromReact = new Dictionary<string, List<string>>();

        /// <summary>
        /// Neither constructor sets this or the check command below. Wherever both could apply, the
        /// methods here try this work base first and use the check command only when the work base
        /// is null.
        /// </summary>
        protected GradingFeaturesLinesWorkBase _gradingFeatureLinesWorkBase;

        /// <summary>
        /// When set, supplies the process types sent to the page and used by the check-navigation
        /// methods; when only the work base is set, the single default process type is used
        /// instead.
        /// </summary>
        protected BaseGradingCheckCommand _baseGradingCheckCommand;

        protected bool _autoTrimOverhangingLotlines;
        /// <summary>
        /// Starts inside the 0 to 1.5 range that the TrimTolerance setter enforces; the field
        /// itself is not clamped on direct writes.
        /// </summary>
        protected double _trimTolerance = 1.2;
        protected bool _resetMetadata;
        /// <summary>
        /// Supplied by the derived class; it decides the lineWorkType string given to the page
        /// ("2D" or "3D") and whether OnSave runs Process2DWorkflow or Process3DWorkflow.
        /// </summary>
        protected abstract bool _isLineWork2D { get; }
        #endregion

        #region Protected Abstract Methods
        /// <summary>
        /// Process the 2D workflow for layer selections
        /// </summary>
        protected abstract void Process2DWorkflow();

        /// <summary>
        /// Process the 3D workflow for layer selections
        /// </summary>
        protected abstract void Process3DWorkflow();

        /// <summary>
        /// Execute the command asynchronously with the selected layers
        /// </summary>
        public abstract System.Threading.Tasks.Task ExecuteCommandAsync();

        /// <summary>
        /// Get the workflow description for analytics
        /// </summary>
        protected abstract string GetWorkflowDescription();
        #endregion

        #region Public Properties
        /// <summary>
        /// Assigning through this property raises a change notification, while
        /// ProcessLayerConfiguration writes the backing field directly and raises none.
        /// </summary>
        public Dictionary<string, List<string>> SelectedLayersFromReact
        {
            get => _selectedLayersFromReact;
            set { _selectedLayersFromReact = value; OnPropertyChanged("SelectedLayersFromReact"); }
        }

        public LayerTableModel SelectedLayers
        {
            get => _selectedLayers;
            set { _selectedLayers = value; OnPropertyChanged("SelectedLayers"); }
        }

        public List<LayerModel> Layers
        {
            get => _layers;
            set { _layers = value; OnPropertyChanged("Layers"); }
        }

        public List<LayerModel> SurfaceLayers
        {
            get => _surfaceLayers;
            set { _surfaceLayers = value; OnPropertyChanged("SurfaceLayers"); }
        }

        public List<LayerModel> CorridorFeatureLineLayers
        {
            get => _corridorFeatureLineLayers;
            set { _corridorFeatureLineLayers = value; OnPropertyChanged("CorridorFeatureLineLayers"); }
        }

        public List<LayerModel> ExistingBlockReferenceLayers
        {
            get => _existingBlockReferenceLayers;
            set { _existingBlockReferenceLayers = value; OnPropertyChanged("ExistingBlockReferenceLayers"); }
        }

        public List<SiteModel> Sites
        {
            get => _sites;
            set { _sites = value; OnPropertyChanged("Sites"); }
        }

        /// <summary>
        /// Set in ProcessLayerSelections from the first non-blank value under the site key and
        /// consumed by RunGetSiteModel, which does nothing while it is null.
        /// </summary>
        public SiteModel SelectedSite { get; set; }

        [Obsolete("AutoTrimOverhangingLotlines is deprecated")]
        public bool AutoTrimOverhangingLotlines
        {
            get => _autoTrimOverhangingLotlines;
            set { _autoTrimOverhangingLotlines = value; OnPropertyChanged("AutoTrimOverhangingLotlines"); }
        }

        [Obsolete("TrimTolerance is deprecated")]
        public double TrimTolerance
        {
            get => _trimTolerance;
            set
            {
                // Clamps to the range 0 through 1.5: 2.0 becomes 1.5, -0.3 becomes 0.0 and 1.2 is
                // kept.
                _trimTolerance = Math.Max(0.0, Math.Min(1.5, value));
                OnPropertyChanged("TrimTolerance");
            }
        }

        /// <summary>
        /// Returned as resetMetadata by GetSelectedLayers, but only when the selected-layer table
        /// has entries.
        /// </summary>
        public bool Reset
        {
            get => _resetMetadata;
            set { _resetMetadata = value; OnPropertyChanged("Reset"); }
        }
        #endregion
        /// <summary>
        /// Tells you whether you should even try to execute
        /// </summary>
        protected virtual bool _canExecute => (_layers?.Any() ?? false) || (_surfaceLayers?.Any() ?? false);

        /// <summary>
        /// Parameterless constructor
        /// </summary>
        protected BaseLayerNameReviewViewModel() : base()
        {
            // Every list starts empty rather than null, so _canExecute stays false until layers or
            // surface layers are assigned.
            _selectedLayers = new LayerTableModel();
            _layers = new List<LayerModel>();
            _surfaceLayers = new List<LayerModel>();
            _corridorFeatureLineLayers = new List<LayerModel>();
            _existingBlockReferenceLayers = new List<LayerModel>();
            _sites = new List<SiteModel>();
        }

        /// <summary>
        /// Constructor with initial layers and surfaces
        /// </summary>
        protected BaseLayerNameReviewViewModel(
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites) : base()
        {
            _selectedLayers = new LayerTableModel();
            // Null arguments are replaced by empty lists, so the null-conditional reads elsewhere
            // only matter if a property setter later assigns null.
            _layers = layers ?? new List<LayerModel>();
            _surfaceLayers = surfaces ?? new List<LayerModel>();
            _corridorFeatureLineLayers = corridorFeatureLineLayers ?? new List<LayerModel>();
            _existingBlockReferenceLayers = existingBlockReferencesLayers ?? new List<LayerModel>();
            _sites = sites ?? new List<SiteModel>();
        }

        public override void OnLoaded(WebView2 webView)
        {
            // _canExecute counts only the layer and surface lists; with both empty the page
            // receives no host objects at all, and OnSave likewise ignores replies.
            if (!_canExecute) return;

            // Any exception below is logged and rethrown, so the caller sees every failure here;
            // host objects already added before the failure stay registered.
            try
            {
                // Restore metadata from existing JSON (for re-runs)
                RestoreDocumentManagerFromExistingJson();

                // Restoring runs first so the DocumentManager tolerances serialized below come
                // from the saved JSON when one exists. Each list of names gets an empty string at
                // index 0; for example layer values A and B become "", A, B, and
                // ProcessLayerSelections later drops such blanks.
                var layerNames = _layers?.Select(l => l.Value).ToList() ?? new List<string>();
                layerNames.Insert(0, "");

                var surfaceNames = _surfaceLayers?.Select(l => l.Value).ToList() ?? new List<string>();
                surfaceNames.Insert(0, "");

                // Load sites directly from Civil 3D database at runtime
                var siteNames = LoadSitesFromCivil3D().Select(s => s.Name).ToList();
                // Sites are read from the drawing at this point rather than from _sites; if
                // loading fails the list holds only the leading blank.
                siteNames.Insert(0, "");

                var corridorFeatureLineLayerNames = _corridorFeatureLineLayers?.Select(l => l.Value).ToList() ?? new List<string>();
                corridorFeatureLineLayerNames.Insert(0, "");

                // Prefers the work base's project name; otherwise the active drawing's file name
                // without extension is used, so Site.dwg gives Site.
                string projectName = !string.IsNullOrEmpty(_gradingFeatureLinesWorkBase?.ProjectName)
                    ? _gradingFeatureLinesWorkBase.ProjectName
                    : Path.GetFileNameWithoutExtension(DocumentManager.ActiveDocument.Name);

                // Evaluated before GetOrCreatePersistentFileId below, so the flag describes the
                // drawing as it was before that call.
                bool isProjectRegistered = !string.IsNullOrEmpty(PersistentFileIdService.GetPersistentFileId(DocumentManager.ActiveDocument));

                var persistentId = PersistentFileIdService.GetOrCreatePersistentFileId(DocumentManager.ActiveDocument);

                // The three tolerances sent here are whatever DocumentManager holds after the
                // restore step.
                var jsonString = JsonConvert.SerializeObject(new ProjectLayers(
                    layerNames, surfaceNames, siteNames, corridorFeatureLineLayerNames,
                    projectName, persistentId, isProjectRegistered,
                    DocumentManager.MaxIssueLengthToFlag,
                    DocumentManager.MinIssueLengthToFlag,
                    DocumentManager.MaxOverlapTolerance
                ));

                // Each value is passed to the page as a string; the page has to parse layers and
                // processTypes as JSON itself.
                webView.CoreWebView2.AddHostObjectToScript("layers", jsonString);
                webView.CoreWebView2.AddHostObjectToScript("webSocketUrl", WebSocketServerManager.ListenerUrl);
                webView.CoreWebView2.AddHostObjectToScript("lineWorkType", _isLineWork2D ? "2D" : "3D");

                // Expose process types for dynamic grading dialog checkbox ordering
                ProcessType[] processTypes = null;
                // Only one source is used: the check command's types take precedence, the work
                // base alone gives a single default type, and with neither set no processTypes
                // object is added.
                if (_baseGradingCheckCommand != null)
                    processTypes = _baseGradingCheckCommand.ProcessTypes;
                else if (_gradingFeatureLinesWorkBase != null)
                    processTypes = new[] { default(ProcessType) }; // Grader has no check process types

                if (processTypes != null)
                {
                    // Serialize in check execution order (for Check menu) not UI order (for Check Review menu)
                    var orderedTypes = ProcessTypeHelper.GetCheckProcessTypesInOrder(processTypes);
                    // Sent as an array of the enum's integer values, not its names, in the order
                    // returned by GetCheckProcessTypesInOrder.
                    var processTypesJson = JsonConvert.SerializeObject(orderedTypes.Select(pt => (int)pt).ToArray());
                    webView.CoreWebView2.AddHostObjectToScript("processTypes", processTypesJson);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("OnLoaded.Error", "Failed to initialize WebView2", ex);
                throw;
            }
        }

        public override void OnSave(object obj, ViewModelBase viewModel = null, WebView2 webView = null)
        {
            // A null reply, or a dialog with no layers and no surfaces, does nothing.
            if (obj == null || !_canExecute) return;

            try
            {
                // ProcessLayerConfiguration fills _selectedLayersFromReact, which
                // ProcessLayerSelections then reads, so these two calls cannot be swapped; the
                // workflow then runs against the rebuilt table.
                ProcessLayerConfiguration(obj);
                ProcessLayerSelections();

                if (_isLineWork2D)
                {
                    Process2DWorkflow();
                }
                else
                {
                    Process3DWorkflow();
                }

                // Runs only after the workflow returns; if any earlier step throws, the exception
                // is logged and rethrown and the host objects stay registered.
                CleanupWebView(webView);
            }
            catch (Exception ex)
            {
                _logger.LogError("OnSave.Error", "Failed to save layer selections", ex);
                throw;
            }
        }

        /// <summary>
        /// Loads site names from the Civil 3D database at runtime.
        /// Sites must be loaded here (not stored from constructor) because accessing
        /// IDisposableEnumerable properties from a constructor causes the Object ID
        /// to shift between debug sessions.
        /// </summary>
        protected List<SiteModel> LoadSitesFromCivil3D()
        {
            try
            {
                // A new SiteManager is created on each call; when it reports no site ids the
                // method returns an empty list without reading SiteNames.
                var siteManager = new SiteManager();
                var sites = new List<SiteModel>();
                if (siteManager.SiteIds != null && siteManager.SiteIds.Any())
                {
                    sites = siteManager.SiteNames
                        .Select(name => new SiteModel(name))
                        .ToList();
                }
                GradingFeatureLinesLogger.Debug($"\nLoaded {sites.Count} site(s) from Civil 3D.");
                return sites;
            }
            catch (Exception ex)
            {
                // Failures are reported only through the debug logger and turned into an empty
                // list, so OnLoaded continues with just the blank site entry.
                GradingFeatureLinesLogger.Debug($"\nError loading sites: {ex.Message}");
                return new List<SiteModel>();
            }
        }

        /// <summary>
        /// Restore DocumentManager parameters from existing JSON file
        /// </summary>
        protected virtual void RestoreDocumentManagerFromExistingJson()
        {
            try
            {
                // Reads the JSON written by a previous run; when there is no metadata,
                // DocumentManager is left unchanged.
                var fileOps = new GradingFeatureLineFilesOperations(DocumentManager.ActiveDocument);
                var existingData = fileOps.ReadFromJson();
                
                if (existingData?.Metadata != null)
                {
                    // Restore tolerance values from metadata
                    if (existingData.Metadata.TryGetValue("MaxIssueLengthToFlag", out var maxIssue))
                    {
                        DocumentManager.MaxIssueLengthToFlag = Convert.ToDouble(maxIssue);
                    }
                    
                    if (existingData.Metadata.TryGetValue("MinIssueLengthToFlag", out var minIssue))
                    {
                        DocumentManager.MinIssueLengthToFlag = Convert.ToDouble(minIssue);
                    }
                    
                    if (existingData.Metadata.TryGetValue("MaxOverlapTolerance", out var maxOverlap))
                    {
                        DocumentManager.MaxOverlapTolerance = Convert.ToDouble(maxOverlap);
                    }
                }
            }
            catch (IOException ioEx)
            {
                _logger.LogError(
                    "RestoreDocumentManagerFromExistingJson",
                    "Failed to restore metadata from JSON due to an I/O error",
                    ioEx);
            }
            catch (JsonException jsonEx)
            {
                _logger.LogError(
                    "RestoreDocumentManagerFromExistingJson",
                    "Failed to restore metadata from JSON due to invalid JSON content",
                    jsonEx);
            }
            catch (FormatException formatEx)
            {
                _logger.LogError(
                    "RestoreDocumentManagerFromExistingJson",
                    "Failed to restore metadata from JSON due to an invalid numeric format",
                    formatEx);
            }
            catch (InvalidCastException castEx)
            {
                _logger.LogError(
                    "RestoreDocumentManagerFromExistingJson",
                    "Failed to restore metadata from JSON due to an invalid metadata value type",
                    castEx);
            }
        }



        protected virtual void ProcessLayerConfiguration(object obj)
        {
            // The ObjectConverter settings are used only when deserializing; the reply object is
            // first serialized to JSON so it can be read back as LayerConfiguration.
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new ObjectConverter());
            var jsonString = JsonConvert.SerializeObject(obj);
            LayerConfiguration layerConfig = null;

            try
            {
                // The tolerances reach DocumentManager before SetToleranceValuesInFileOperations
                // is called, and project details are applied before the property-line surface
                // handles.
                layerConfig = JsonConvert.DeserializeObject<LayerConfiguration>(jsonString, settings);
                _selectedLayersFromReact = layerConfig.Layers;
                // Goes through the properties, so TrimTolerance is clamped here while
                // _selectedLayers gets the payload value unchanged below; for example 2.0 is
                // stored as 1.5 on this view model but as 2.0 in the table.
                AutoTrimOverhangingLotlines = layerConfig.AutoTrimOverhangingLotlines;
                TrimTolerance = layerConfig.TrimTolerance;

                _selectedLayers.AutoTrimOverhangingLotlines = layerConfig.AutoTrimOverhangingLotlines;
                _selectedLayers.TrimTolerance = layerConfig.TrimTolerance;

                DocumentManager.MaxIssueLengthToFlag = layerConfig.MaxIssueLengthToFlag;
                DocumentManager.MinIssueLengthToFlag = layerConfig.MinIssueLengthToFlag;
                DocumentManager.MaxOverlapTolerance = layerConfig.MaxOverlapTolerance;

                // Set the tolerance values in the file operations parameter using the extended base class methods
                if (_gradingFeatureLinesWorkBase != null)
                {
                    _gradingFeatureLinesWorkBase.SetToleranceValuesInFileOperations();
                }
                else if (_baseGradingCheckCommand != null)
                {
                    _baseGradingCheckCommand.SetToleranceValuesInFileOperations();
                }

                // Process project information before processing other layer selections
                ProcessProjectInformation(layerConfig);

                // Handles are passed on only when the list is non-empty; the work base receives
                // them with fromWizard set to true, the check command without that flag.
                if (layerConfig?.PropertyLineSurfaceHandleId != null 
                    && layerConfig.PropertyLineSurfaceHandleId.Count > 0)
                {
                    if (_gradingFeatureLinesWorkBase != null)
                        _gradingFeatureLinesWorkBase.SetPropertyLineSurfaceHandleId(layerConfig.PropertyLineSurfaceHandleId, fromWizard: true);
                    else if (_baseGradingCheckCommand != null)
                        _baseGradingCheckCommand.SetPropertyLineSurfaceHandleId(layerConfig.PropertyLineSurfaceHandleId);
                }
            }
            catch
            {
                // Any failure in the block above falls back to reading the reply as a plain map of
                // key to value list. Steps that had already run before the failure stay applied,
                // and a failure in this fallback propagates to OnSave.
                _selectedLayersFromReact = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(jsonString, settings);
            }
        }

        protected virtual void ProcessProjectInformation(LayerConfiguration layerConfig)
        {
            // Does nothing when ProjectId is null or empty, so the project id store, data
            // migration and collaborator fields keep their earlier values.
            if (!string.IsNullOrEmpty(layerConfig.ProjectId))
            {
                // Save ProjectId to the persistent file ID store
                PersistentFileIdService.UpdateProjectId(DocumentManager.ActiveDocument, layerConfig.ProjectId);
                
                // Perform data migration if needed
                DataMigrationService.MigrateExistingData(DocumentManager.ActiveDocument, layerConfig.ProjectId);

                // Set project information in workbase
                if (_gradingFeatureLinesWorkBase != null)
                {
                    // These fields are assigned before the Set...InFileOperations calls that
                    // follow. A non-empty SelectedSurfaceHandleId becomes a one-item list;
                    // otherwise the list is empty, replacing any earlier selection.
                    _gradingFeatureLinesWorkBase.ProjectId = layerConfig.ProjectId;
                    _gradingFeatureLinesWorkBase.ProjectName = layerConfig.ProjectName;
                    // Use the surface ID from the payload when provided, otherwise an empty list
                    _gradingFeatureLinesWorkBase.SelectedSurfaceHandleIds =
                        !string.IsNullOrEmpty(layerConfig.SelectedSurfaceHandleId)
                            ? new List<string> { layerConfig.SelectedSurfaceHandleId }
                            : new List<string>();

                    // Set project information in file operations parameter
                    _gradingFeatureLinesWorkBase.SetProjectIdInFileOperations();
                    _gradingFeatureLinesWorkBase.SetProjectNameInFileOperations();

                    // Set selected surface info in file operations for JSON written AFTER workflow
                    _gradingFeatureLinesWorkBase.SetSelectedSurfaceInfoInFileOperations();
                }
                else if (_baseGradingCheckCommand != null)
                {
                    // Same assignments and calls as the work-base branch, used only when no work
                    // base is set.
                    _baseGradingCheckCommand.ProjectId = layerConfig.ProjectId;
                    _baseGradingCheckCommand.ProjectName = layerConfig.ProjectName;
                    _baseGradingCheckCommand.SelectedSurfaceHandleIds =
                        !string.IsNullOrEmpty(layerConfig.SelectedSurfaceHandleId)
                            ? new List<string> { layerConfig.SelectedSurfaceHandleId }
                            : new List<string>();

                    // Set project information in file operations parameter
                    _baseGradingCheckCommand.SetProjectIdInFileOperations();
                    _baseGradingCheckCommand.SetProjectNameInFileOperations();

                    // Set selected surface info in file operations for JSON written AFTER workflow
                    _baseGradingCheckCommand.SetSelectedSurfaceInfoInFileOperations();
                }
            }
        }

        protected virtual void ProcessLayerSelections()
        {
            // Register JSON key names so React's kebab-case keys are preserved by LayerManager
            LayerManager.RegisterLayerJsonNames(_selectedLayersFromReact);

            // Rebuilt from scratch on each call and assigned over AllSelectedLayers, so selections
            // from an earlier save do not survive. Blank values are filtered and a key with
            // nothing left is omitted: {surface: ["", EG], site: [""]} yields only surface,
            // holding one LayerModel(surface, EG).
            Dictionary<string, List<LayerModel>> allLayerSelection = new();
            foreach (var layerEntry in _selectedLayersFromReact)
            {
                var selectedValues = layerEntry.Value?.FindAll(l => !string.IsNullOrEmpty(l)).ToList() ?? new List<string>();

                if (selectedValues.Any())
                {
                    allLayerSelection[layerEntry.Key] = selectedValues
                        .Select(value => new LayerModel(layerEntry.Key, value))
                        .ToList();
                }
            }

            _selectedLayers.AllSelectedLayers = allLayerSelection;

            // When the site key exists but holds only blanks, FirstOrDefault yields null and
            // SelectedSite becomes a SiteModel built from null rather than staying null.
            if (_selectedLayersFromReact.ContainsKey(LayerManager.SITE_JSON_NAME))
            {
                var selectedSite = ProcessLayerSelection(LayerManager.SITE_JSON_NAME);
                SelectedSite = new SiteModel(selectedSite.FirstOrDefault());
            }

            // Runs last so its five entries overwrite any page selection under the same keys.
            AddInvalidLayers();
        }

        protected virtual List<string> ProcessLayerSelection(string layerName)
        {
            // A missing key or a null list gives an empty list; otherwise blank and null values
            // are removed.
            if (!_selectedLayersFromReact.TryGetValue(layerName, out var value))
            {
                return new List<string>();
            }

            return value?.FindAll(l => !string.IsNullOrEmpty(l)).ToList() ?? new List<string>();
        }

        protected virtual void AddInvalidLayers()
        {
            // Each of the five invalid-layer names maps to a one-item list whose LayerModel uses
            // that name as both key and value.
            var invalidLayersMap = new Dictionary<string, List<LayerModel>>
            {
                [LayerManager.InvalidFeatureLineLayerName] = new List<LayerModel>
                {
                    new LayerModel(LayerManager.InvalidFeatureLineLayerName,
                        LayerManager.InvalidFeatureLineLayerName)
                },
                [LayerManager.InvalidExtendLayerName] = new List<LayerModel>
                {
                    new LayerModel(LayerManager.InvalidExtendLayerName, LayerManager.InvalidExtendLayerName)
                },
                [LayerManager.InvalidSplitLayerName] = new List<LayerModel>
                {
                    new LayerModel(LayerManager.InvalidSplitLayerName, LayerManager.InvalidSplitLayerName)
                },
                [LayerManager.InvalidAdjacentLayerName] = new List<LayerModel>
                {
                    new LayerModel(LayerManager.InvalidAdjacentLayerName,
                        LayerManager.InvalidAdjacentLayerName)
                },
                [LayerManager.InvalidOverlapLayerName] = new List<LayerModel>
                {
                    new LayerModel(LayerManager.InvalidOverlapLayerName, LayerManager.InvalidOverlapLayerName)
                }
            };

            foreach (var kvp in invalidLayersMap)
            {
                _selectedLayers.AllSelectedLayers[kvp.Key] = kvp.Value;
            }
        }

        protected void UpdateAllSelectedLayers()
        {
            // Copies the property values, where TrimTolerance is already clamped, into the table
            // and raises a change notification named AllSelectedLayers on this view model.
            _selectedLayers.AutoTrimOverhangingLotlines = AutoTrimOverhangingLotlines;
            _selectedLayers.TrimTolerance = TrimTolerance;

            OnPropertyChanged("AllSelectedLayers");
        }

        protected void RunGetSiteModel()
        {
            // Depends on ProcessLayerSelections having set SelectedSite; otherwise nothing is
            // initialized.
            if (SelectedSite == null) return;

            if (_gradingFeatureLinesWorkBase != null)
            {
                _gradingFeatureLinesWorkBase.InitializeSiteModel(SelectedSite);
            }
            else if (_baseGradingCheckCommand != null)
            {
                _baseGradingCheckCommand.InitializeSiteModel(SelectedSite);
            }
        }
        protected void RunGradingFeatureLinesCheck()
        {
            // Only the check command runs checks; with just a work base this does nothing, and
            // RunGradingFeatureLinesWork below is the reverse.
            if (_baseGradingCheckCommand != null)
            {
                _baseGradingCheckCommand.Check();
            }
        }
        protected void RunGradingFeatureLinesWork()
        {
            if (_gradingFeatureLinesWorkBase != null)
            {
                _gradingFeatureLinesWorkBase.RunGradingFeatureLinesOperations();
            }
        }
        protected void RunGradingFeatureLinesPostWorkReview()
        {
            // The work base's review is chosen when both collaborators are set.
            if (_gradingFeatureLinesWorkBase != null)
            {
                _gradingFeatureLinesWorkBase.RunGradingFeatureLinesReviewAsync();
            }
            else if (_baseGradingCheckCommand != null)
            {
                _baseGradingCheckCommand.RunCheckReviewAsync();
            }
        }

        /// <summary>
        /// Get available process types for this command
        /// </summary>
        public ProcessType[] GetAvailableProcessTypes()
        {
            // Returned in check execution order, which GetNextCheckCommand and
            // GetPreviousCheckCommand rely on when they take the first or last match.
            if (_baseGradingCheckCommand != null)
            {
                return ProcessTypeHelper.GetCheckProcessTypesInOrder(_baseGradingCheckCommand.ProcessTypes);
            }

            // For GradingFeatureLinesWorkBase (Grader), only the default process type is supported
            return new[] { default(ProcessType) };
        }

        /// <summary>
        /// Gets the command name for the next check in execution order
        /// </summary>
        public string GetNextCheckCommand(ProcessType currentProcessType)
        {
            // Picks the first available type whose execution order is greater than the current
            // one; for orders 1, 2, 3 and a current order of 2 it returns the command for the type
            // at order 3. When no type is later, or the match is the default type, the result is
            // "Grade", so with only the work base set the answer is always "Grade".
            var availableTypes = GetAvailableProcessTypes();
            var currentOrder = ProcessTypeHelper.GetCheckExecutionOrder(currentProcessType);

            var nextType = availableTypes.FirstOrDefault(pt => ProcessTypeHelper.GetCheckExecutionOrder(pt) > currentOrder);

            return nextType == default(ProcessType) ? "Grade" : ProcessTypeHelper.GetCheckCommandName(nextType);
        }

        /// <summary>
        /// Gets the command name for the previous check in execution order
        /// </summary>
        public string GetPreviousCheckCommand(ProcessType currentProcessType)
        {
            // Mirror of GetNextCheckCommand using the last earlier type; with no earlier type, or
            // the default type as the match, it returns null, which is always the result with only
            // the work base set.
            var availableTypes = GetAvailableProcessTypes();
            var currentOrder = ProcessTypeHelper.GetCheckExecutionOrder(currentProcessType);

            var previousType = availableTypes.LastOrDefault(pt => ProcessTypeHelper.GetCheckExecutionOrder(pt) < currentOrder);

            return previousType == default(ProcessType) ? null : ProcessTypeHelper.GetCheckCommandName(previousType);
        }

        /// <summary>
        /// Cleanup WebView resources
        /// </summary>
        protected virtual void CleanupWebView(WebView2 webView)
        {
            // Removes the layers, lineWorkType and processTypes objects; when webView or its
            // CoreWebView2 is null, nothing is removed.
            webView?.CoreWebView2?.RemoveHostObjectFromScript("layers");
            webView?.CoreWebView2?.RemoveHostObjectFromScript("lineWorkType");
            webView?.CoreWebView2?.RemoveHostObjectFromScript("processTypes");
        }

        /// <summary>
        /// Get the selected layers for use in command execution
        /// </summary>
        public override void GetSelectedLayers(out Dictionary<string, List<LayerModel>> selectedLayers, out bool resetMetadata)
        {
            // A null table, null map or empty map yields a new empty dictionary and resetMetadata
            // false, ignoring Reset; otherwise the live AllSelectedLayers dictionary itself is
            // handed out, not a copy.
            if (_selectedLayers?.AllSelectedLayers?.Any() == true)
            {
                selectedLayers = _selectedLayers.AllSelectedLayers;
                resetMetadata = Reset;
            }
            else
            {
                resetMetadata = false;
                selectedLayers = new Dictionary<string, List<LayerModel>>();
            }
        }
    }
}
