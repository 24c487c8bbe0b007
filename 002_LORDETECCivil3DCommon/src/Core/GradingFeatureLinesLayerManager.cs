/*
 * Runs layer validation for the grading feature-line workflows, working from either a work base or
 * a grading check command, depending on which constructor was used. A Check method builds a
 * ValidateFeatureLineToolViewModel and reads its CanExecute. When that is false, the validation
 * web view is hosted in a progress palette. When it is true, the manager's CanExecute becomes true
 * right away. Later, requirement-change events from a FeatureLinesValidity sender decide whether
 * to launch layer name review on the owning base or command; after one launch completes, no
 * further launch happens until a Check method clears the executed flag.
 * InitializeLayersReviewModal builds the review view model and its web view, and the pattern
 * getters turn the selected layers into name patterns through LayerTableModel.
 */
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.MVVM.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Commands.Production;
using static Commands.Production.GradingStateManager;

namespace LORDETEC.Civil3D.Common.Core
{
    /// <summary>
    /// Each constructor sets only one of the two sources and leaves the other null. Most methods
    /// branch on which source is present, and they test the work base first when building view
    /// models or launching review.
    /// </summary>
    public class GradingFeatureLinesLayerManager
    {
        /// <summary>
        /// Turns element-type keys plus the selected-layer map into layer name patterns. It is
        /// created once per manager and never replaced.
        /// </summary>
        private readonly LayerTableModel _layerTableModel;
        /// <summary>
        /// Maps each element-type key to its chosen layer models. Both constructors start it empty,
        /// and the SelectedLayers setter can replace it wholesale. Every GetLayerPatterns lookup
        /// reads from whatever dictionary is current.
        /// </summary>
        private Dictionary<string, List<LayerModel>> _selectedLayers;
        private bool _resetMetadata = false;

        /// <summary>
        /// Assigned by both Check methods. InitializeLayersReviewModal reads its CanExecute and
        /// layer lists, and while this field is null no review modal is built.
        /// </summary>
        private ValidateFeatureLineToolViewModel _validateFeatureLineToolViewModel;
        public ValidateFeatureLineToolViewModel ValidateFeatureLineToolViewModel
        {
            get => _validateFeatureLineToolViewModel;
            set => _validateFeatureLineToolViewModel = value;
        }
        /// <summary>
        /// Holds the 2D or 3D review view model built by InitializeLayersReviewModal. It is typed
        /// as ViewModelBase so either factory result fits.
        /// </summary>
        public ViewModelBase LayerNameReviewViewModel { get; set; }

        /// <summary>
        /// The single web view the manager currently owns. Each validation failure and each review
        /// initialization replaces it, and its view model's IsClosed and Cancelled state decides
        /// whether a new review may be built.
        /// </summary>
        private Web2ViewControl _webView2View;
        /// <summary>
        /// Work-base source, set only by the first constructor. Its
        /// OpenWizardInsteadOfLayerNameReview flag can suppress review in the event handler.
        /// </summary>
        private GradingFeaturesLinesWorkBase _gradingFeatureLinesBase;
        /// <summary>
        /// Command source, set only by the second constructor. Its ProcessTypes drive 2D/3D
        /// detection in the review and event paths.
        /// </summary>
        private BaseGradingCheckCommand _baseCommand;

        public Dictionary<string, List<LayerModel>> SelectedLayers
        {
            get => _selectedLayers;
            set => _selectedLayers = value;
        }

        public bool ResetMetadata => _resetMetadata;
        private bool _canExecute = false;
        /// <summary>
        /// Becomes true only after a successful validation or a requirements event that is met, and
        /// both Check methods reset it to false first. The public setter lets callers override it
        /// directly.
        /// </summary>
        public bool CanExecute
        {
            get => _canExecute;
            set => _canExecute = value;
        }
        /// <summary>
        /// Guards the requirements handler so layer name review is launched once. It is set only
        /// after the awaited review call returns, and each Check method clears it.
        /// </summary>
        private bool _executed = false;

        /// <summary>
        /// Work-base flavour: review and validation view models are built from the work base, and
        /// CheckForObjectsLayerValidity passes its SiteManager.
        /// </summary>
        public GradingFeatureLinesLayerManager(GradingFeaturesLinesWorkBase gradingFeatureLinesBase)
        {
            _layerTableModel = new LayerTableModel();
            _selectedLayers = new Dictionary<string, List<LayerModel>>();
            _gradingFeatureLinesBase = gradingFeatureLinesBase;
        }

        /// <summary>
        /// Command flavour: 2D/3D detection comes from the command's ProcessTypes, and review is
        /// launched through the command.
        /// </summary>
        public GradingFeatureLinesLayerManager(BaseGradingCheckCommand gradingFeatureLinesBase)
        {
            _layerTableModel = new LayerTableModel();
            _selectedLayers = new Dictionary<string, List<LayerModel>>();
            _baseCommand = gradingFeatureLinesBase;
        }

        /// <summary>
        /// Builds the layer review view model and web view only when validation succeeded and no
        /// review web view is still active. Otherwise it just logs that the conditions were not
        /// met.
        /// </summary>
        public void InitializeLayersReviewModal()
        {
            GradingFeatureLinesLogger.Instance.LogOperation("InitializeLayersReviewModal", "Starting layers review modal initialization");

            // Examples: with no web view yet this is true. With a web view closed normally
            // (IsClosed true, Cancelled false) it is true. With a web view still open, or one
            // closed by cancelling, it is false, so no second modal is built.
            var webViewNotShown = _webView2View == null || (_webView2View.ViewModel.IsClosed == true && !_webView2View.ViewModel.Cancelled);
            var canShowLayersReview = _validateFeatureLineToolViewModel != null && _validateFeatureLineToolViewModel.CanExecute && webViewNotShown;

            GradingFeatureLinesLogger.Instance.LogOperation("LayerReviewConditionCheck",
                $"Layer review conditions evaluation: {(canShowLayersReview ? "Met" : "Not Met")}",
                new Dictionary<string, object> { ["ConditionsMet"] = canShowLayersReview });

            if (canShowLayersReview)
            {
                GradingFeatureLinesLogger.Instance.LogOperation("CreateLayerNameReviewViewModel", "Creating LayerNameReviewViewModel with selected layers");

                // Determine workflow type from the command/base that initiated this flow
                // Prefer explicit ProcessTypes on command if provided; fallback to base main class type
                bool is3DWork = true;
                // The command wins: it counts as 3D if any ProcessType is 3D, so {2D, 3D} gives
                // 3D. Without a command, any work base other than GradingFeatureLines2DWork counts
                // as 3D. With neither source, the default of true stands.
                if (_baseCommand != null)
                {
                    is3DWork = _baseCommand.ProcessTypes.Any(pt => ProcessTypeHelper.Is3D(pt));
                }
                else if (_gradingFeatureLinesBase != null)
                {
                    is3DWork = !(_gradingFeatureLinesBase is global::Core.GradingFeatureLines2DWork);
                }

                // Create the ViewModel using the appropriate source
                if (_gradingFeatureLinesBase != null)
                {
                    // 2D/3D command-driven workflows
                    LayerNameReviewViewModel = is3DWork
                        ?
                        LayerNameReviewViewModelFactory.Create3D(
                            _gradingFeatureLinesBase,
                            _validateFeatureLineToolViewModel.Layers,
                            _validateFeatureLineToolViewModel.SurfaceLayers,
                            new List<LayerModel>(),
                            _validateFeatureLineToolViewModel.ExistingBlockReferenceLayers,
                            new List<SiteModel>())
                        : LayerNameReviewViewModelFactory.Create2D(
                            _gradingFeatureLinesBase,
                            _validateFeatureLineToolViewModel.Layers,
                            _validateFeatureLineToolViewModel.SurfaceLayers,
                            new List<LayerModel>(),
                            _validateFeatureLineToolViewModel.ExistingBlockReferenceLayers,
                            new List<SiteModel>());
                }
                else if (_baseCommand != null)
                {
                    // Reached only when there is no work base, and it passes the same arguments
                    // with the command as the source. In both branches the third list and the site
                    // list are passed empty; only the layer, surface and block-reference layers
                    // come from the validation view model. If neither source is set,
                    // LayerNameReviewViewModel keeps its previous value.
                    LayerNameReviewViewModel = is3DWork
                        ?
                        LayerNameReviewViewModelFactory.Create3D(
                            _baseCommand,
                            _validateFeatureLineToolViewModel.Layers,
                            _validateFeatureLineToolViewModel.SurfaceLayers,
                            new List<LayerModel>(),
                            _validateFeatureLineToolViewModel.ExistingBlockReferenceLayers,
                            new List<SiteModel>())
                        : LayerNameReviewViewModelFactory.Create2D(
                            _baseCommand,
                            _validateFeatureLineToolViewModel.Layers,
                            _validateFeatureLineToolViewModel.SurfaceLayers,
                            new List<LayerModel>(),
                            _validateFeatureLineToolViewModel.ExistingBlockReferenceLayers,
                            new List<SiteModel>());
                }

                GradingFeatureLinesLogger.Instance.LogOperation("InitializeLayerReviewWebView", "Creating WebView2View for layer review modal");
                // Stores the new control in _webView2View, so the next call's webViewNotShown
                // check tests this review view.
                _webView2View = new Web2ViewControl(LayerNameReviewViewModel, ModalManager.LayerReview.Path);
                GradingFeatureLinesLogger.Instance.LogOperation("ShowLayerReviewModal", "Displaying layer review modal to user");
            }
        }
        /// <summary>
        /// Validates layers for either source. When a work base exists, it builds the validation
        /// view model with the base's SiteManager. On failure it shows the validation view, and on
        /// success it enables execution.
        /// </summary>
        public void CheckForObjectsLayerValidity()
        {

            GradingFeatureLinesLogger.Instance.LogOperation("CheckForObjectsLayerValidity", "Starting layer validation process");
            _canExecute = false;
            _executed = false;

            // Any command-only manager counts as 2D here, whatever its ProcessTypes are. With a
            // work base, only GradingFeatureLines2DWork counts as 2D.
            var is2DSource = _gradingFeatureLinesBase is global::Core.GradingFeatureLines2DWork || _baseCommand != null;

            var workflowType = is2DSource ? "2D" : "3D";
            GradingFeatureLinesLogger.Instance.LogOperation("CreateViewModel",
                $"Creating ValidateFeatureLineToolViewModel for {workflowType} workflow",
                new Dictionary<string, object> { ["WorkflowType"] = workflowType, ["Is2D"] = _gradingFeatureLinesBase is global::Core.GradingFeatureLines2DWork });

            // With a work base, this overload reads SiteManager from it; a command-only flow uses the overload without a site manager.
            _validateFeatureLineToolViewModel = _gradingFeatureLinesBase != null
                ? new ValidateFeatureLineToolViewModel(_gradingFeatureLinesBase.SiteManager, this)
                : new ValidateFeatureLineToolViewModel(this);
            _validateFeatureLineToolViewModel.SetLineWorkType(workflowType);

            var validation_canExecute = _validateFeatureLineToolViewModel.CanExecute;

            GradingFeatureLinesLogger.Instance.LogOperation("ValidateFeatureLine",
                $"Layer validation result: {(validation_canExecute ? "Valid" : "Invalid")}",
                new Dictionary<string, object> { ["CanExecute"] = validation_canExecute });

            // Failure path: the validation view is wrapped in a Web2ViewControl and hosted in the
            // progress palette. CanExecute stays false until a later requirements event or another
            // Check call changes it.
            if (!validation_canExecute)
            {
                _webView2View = new Web2ViewControl(_validateFeatureLineToolViewModel, ModalManager.ValidateFeatureLine.Path);

                GradingFeatureLinesLogger.Instance.LogOperation("ShowValidationView", "Showing validation view due to invalid layers");

                // Show progress palette for validation (non-blocking)
                var activeFile = WindowFocusHelper.GetC3DFileName();
                // Uses the active drawing's own title when FormTitlesByFile has a non-empty entry
                // for it. A missing or empty entry falls back to the shared FormTitle.
                if (GradingStateManager.FormTitlesByFile.TryGetValue(activeFile, out var perFileTitle2) && !string.IsNullOrEmpty(perFileTitle2))
                {
                    PaletteSetServices.ShowProgressPalette(perFileTitle2, _webView2View, false, 100, true, true);
                }
                else
                {
                    PaletteSetServices.ShowProgressPalette(GradingStateManager.FormTitle, _webView2View, false, 100, true, true);
                }

                // Don't set _executed = true here since execution hasn't actually happened
                _canExecute = false;
            }
            else
            {
                GradingFeatureLinesLogger.Instance.LogOperation("ValidationSuccess", "Layers validated successfully, processing can continue");
                // Success path: no view is created and _webView2View is left as it was, so callers
                // can read CanExecute and go on.
                this._canExecute = true;
            }
        }

        /// <summary>
        /// Same flow as CheckForObjectsLayerValidity, with two differences. It always builds the
        /// validation view model without a site manager, and for 2D detection it prefers the
        /// command's ProcessTypes.
        /// </summary>
        public void CheckForLayerValidity()
        {

            GradingFeatureLinesLogger.Instance.LogOperation("CheckForObjectsLayerValidity", "Starting layer validation process");
            _canExecute = false;
            _executed = false;

            // Determine if this is a 2D workflow from the command's ProcessTypes when available; otherwise fall back to the base type
            var is2DSource = this._gradingFeatureLinesBase is global::Core.GradingFeatureLines2DWork;
            // A non-empty ProcessTypes list overrides the work-base test, and any 2D entry makes
            // it 2D. For example, {3D} gives 3D here, while CheckForObjectsLayerValidity would
            // treat the same command as 2D. A null or empty list keeps the work-base result, which
            // is false when there is no work base.
            if (_baseCommand != null && _baseCommand.ProcessTypes != null && _baseCommand.ProcessTypes.Any())
            {
                is2DSource = _baseCommand.ProcessTypes.Any(ProcessTypeHelper.Is2D);
            }

            GradingFeatureLinesLogger.Instance.LogOperation("CreateViewModel", "Creating ValidateFeatureLineToolViewModel",
                new Dictionary<string, object> { ["Is2D"] = is2DSource });

            // Unlike the other Check method, a work base's SiteManager is not passed here.
            _validateFeatureLineToolViewModel = new ValidateFeatureLineToolViewModel(this);
            _validateFeatureLineToolViewModel.SetLineWorkType(is2DSource ? "2D" : "3D");

            bool validation_canExecute = _validateFeatureLineToolViewModel.CanExecute;

            GradingFeatureLinesLogger.Instance.LogOperation("ValidateFeatureLine",
                $"Layer validation result: {(validation_canExecute ? "Valid" : "Invalid")}",
                new Dictionary<string, object> { ["CanExecute"] = validation_canExecute });

            if (!validation_canExecute)
            {
                _webView2View = new Web2ViewControl(_validateFeatureLineToolViewModel, ModalManager.ValidateFeatureLine.Path);

                GradingFeatureLinesLogger.Instance.LogOperation("ShowValidationView", "Showing validation view due to invalid layers");

                // Show progress palette for validation (non-blocking) - use file-specific title
                var activeFile = WindowFocusHelper.GetC3DFileName();
                // Same title choice as the other Check method: the per-file title if it is present
                // and non-empty, otherwise the shared form title.
                if (GradingStateManager.FormTitlesByFile.TryGetValue(activeFile, out var perFileTitle) && !string.IsNullOrEmpty(perFileTitle))
                {
                    PaletteSetServices.ShowProgressPalette(perFileTitle, _webView2View, false, 100, true, true);
                }
                else
                {
                    PaletteSetServices.ShowProgressPalette(GradingStateManager.FormTitle, _webView2View, false, 100, true, true);
                }

                _canExecute = false;
            }
            else
            {
                GradingFeatureLinesLogger.Instance.LogOperation("ValidationSuccess", "Layers validated successfully, processing can continue");
                this._canExecute = true;
            }
        }


        /// <summary>
        /// Delegates to the layer table model with the current selection. The result depends
        /// entirely on what _selectedLayers holds at call time.
        /// </summary>
        public Dictionary<string, List<string>> GetLayerPatterns(string elementType)
        {
            return _layerTableModel.TryGetLayerPatternsByElementType(_selectedLayers, elementType);
        }

        /// <summary>
        /// Seeds one LayerModel per element key from the LayerManager defaults, 16 keys in all.
        /// Dictionary.Add throws ArgumentException on a key that is already present, so this only
        /// succeeds on a dictionary that holds none of these keys.
        /// </summary>
        private void InitializeDefaultLayers()
        {
            _selectedLayers.Add(LayerManager.LOTLINE_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.LOTLINE_JSON_NAME, LayerManager.lotLinesLayer) });
            _selectedLayers.Add(LayerManager.CURB_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.CURB_JSON_NAME, LayerManager.curbLinesLayer) });
            _selectedLayers.Add(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, LayerManager.eopLinesLayer) });
            _selectedLayers.Add(LayerManager.RIGHT_OF_WAY_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.RIGHT_OF_WAY_JSON_NAME, LayerManager.rwLinesLayer) });
            _selectedLayers.Add(LayerManager.EDGE_OF_SWALE_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.EDGE_OF_SWALE_JSON_NAME, LayerManager.eosLinesLayer) });
            _selectedLayers.Add(LayerManager.ROAD_CENTER_LINE_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.ROAD_CENTER_LINE_JSON_NAME, LayerManager.roadCenterLineLayer) });

            _selectedLayers.Add(LayerManager.CORRIDOR_CURB_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.CORRIDOR_CURB_JSON_NAME, LayerManager.corridorCurbLinesLayer) });
            _selectedLayers.Add(LayerManager.CORRIDOR_EDGE_OF_PAVEMENT_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.CORRIDOR_EDGE_OF_PAVEMENT_JSON_NAME, LayerManager.corridorEopLinesLayer) });

            _selectedLayers.Add(LayerManager.ROAD_COMBO_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.ROAD_COMBO_JSON_NAME, LayerManager.roadsComboSurfaceLayer) });

            _selectedLayers.Add(LayerManager.SIDEWALK_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.SIDEWALK_JSON_NAME, LayerManager.sidewalkLayer) });
            _selectedLayers.Add(LayerManager.PROPERTY_LINE_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.PROPERTY_LINE_JSON_NAME, LayerManager.propertyLineLayer) });

            _selectedLayers.Add(LayerManager.POND_TOP_OF_BANK_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.POND_TOP_OF_BANK_JSON_NAME, LayerManager.pondTopOfBankLayer) });
            _selectedLayers.Add(LayerManager.BASIN_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.BASIN_JSON_NAME, LayerManager.basinLayer) });

            _selectedLayers.Add(LayerManager.LIMIT_OF_GRADE_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.LIMIT_OF_GRADE_JSON_NAME, LayerManager.limitOfGradeLayer) });
            _selectedLayers.Add(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, LayerManager.limitOfExclusionLayer) });
            _selectedLayers.Add(LayerManager.WETLAND_BUFFER_LINE_JSON_NAME, new List<LayerModel> { new LayerModel(LayerManager.WETLAND_BUFFER_LINE_JSON_NAME, LayerManager.wetlandBufferLineLayer) });
        }

        /// <summary>
        /// Each entry is one GetLayerPatterns lookup, so the list always has five dictionaries, in
        /// the order invalid feature line, extend, split, adjacent, overlap, whether or not any
        /// patterns were found.
        /// </summary>
        public List<Dictionary<string, List<string>>> GetErrorLayerPatterns()
        {
            return new List<Dictionary<string, List<string>>>
            {
                GetLayerPatterns(LayerManager.InvalidFeatureLineLayerName),
                GetLayerPatterns(LayerManager.InvalidExtendLayerName),
                GetLayerPatterns(LayerManager.InvalidSplitLayerName),
                GetLayerPatterns(LayerManager.InvalidAdjacentLayerName),
                GetLayerPatterns(LayerManager.InvalidOverlapLayerName)
            };
        }

        /// <summary>
        /// Needed for the 2D rise/fall grading features listing
        /// </summary>
        /// <returns>Models needed for XML creation</returns>
        public List<Dictionary<string, List<string>>> GetBlockLotElementsLayerPatterns()
        {
            // Fifteen lookups, one per element key. The road combo surface key seeded by
            // InitializeDefaultLayers is not among them, and the order differs from the seeding
            // order.
            return new List<Dictionary<string, List<string>>>
            {
                GetLayerPatterns(LayerManager.LOTLINE_JSON_NAME),
                GetLayerPatterns(LayerManager.RIGHT_OF_WAY_JSON_NAME),
                GetLayerPatterns(LayerManager.CURB_JSON_NAME),
                GetLayerPatterns(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME),
                GetLayerPatterns(LayerManager.ROAD_CENTER_LINE_JSON_NAME),
                GetLayerPatterns(LayerManager.EDGE_OF_SWALE_JSON_NAME),

                GetLayerPatterns(LayerManager.CORRIDOR_CURB_JSON_NAME),
                GetLayerPatterns(LayerManager.CORRIDOR_EDGE_OF_PAVEMENT_JSON_NAME),

                GetLayerPatterns(LayerManager.SIDEWALK_JSON_NAME),
                GetLayerPatterns(LayerManager.PROPERTY_LINE_JSON_NAME),
                GetLayerPatterns(LayerManager.POND_TOP_OF_BANK_JSON_NAME),
                GetLayerPatterns(LayerManager.BASIN_JSON_NAME),

                GetLayerPatterns(LayerManager.LIMIT_OF_GRADE_JSON_NAME),
                GetLayerPatterns(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME),
                GetLayerPatterns(LayerManager.WETLAND_BUFFER_LINE_JSON_NAME)
            };
        }

        /// <summary>
        /// Event handler that launches layer name review once the sender reports enough layers, and
        /// surfaces too for 3D work. Because it is async void, callers cannot await it, and its
        /// outcome shows only through CanExecute, _executed and the logs.
        /// </summary>
        internal async void On_FeatureLinesRequirementsChangeAsync(object sender, EventArgs e)
        {
            GradingFeatureLinesLogger.Instance.LogOperation("FeatureLinesRequirementsChange",
                "Received feature lines requirements change event",
                new Dictionary<string, object>
                {
                    ["SenderType"] = sender?.GetType().Name,
                    ["SenderNull"] = sender == null,
                    ["EventArgsType"] = e?.GetType().Name,
                    ["ThreadId"] = Thread.CurrentThread.ManagedThreadId,
                    ["HasWorkBase"] = _gradingFeatureLinesBase != null
                });


            // Any other sender type, including null, skips all processing and only logs the
            // mismatch.
            var isFeatureLinesValidity = sender is FeatureLinesValidity;
            GradingFeatureLinesLogger.Instance.LogOperation("FeatureLinesRequirementsChange_TypeCheck",
                $"Sender is FeatureLinesValidity: {isFeatureLinesValidity}");

            if (isFeatureLinesValidity)
            {
                var featureLinesValidity = sender as FeatureLinesValidity;
                // Prefer explicit ProcessTypes on command for 2D detection; fallback to base class type
                bool is2DWork = this._gradingFeatureLinesBase is global::Core.GradingFeatureLines2DWork;
                // Same detection as CheckForLayerValidity: a non-empty ProcessTypes list decides
                // 2D, otherwise the work-base type decides.
                if (_baseCommand != null && _baseCommand.ProcessTypes != null && _baseCommand.ProcessTypes.Any())
                {
                    is2DWork = _baseCommand.ProcessTypes.Any(ProcessTypeHelper.Is2D);
                }
                // Examples: 2D work with layers but no surfaces is met. 3D work with layers but no
                // surfaces is not met. Once a review has completed, _executed makes every later
                // event not met, whatever the sender reports.
                bool requirementsMet = featureLinesValidity.HasLayers &&
                                     (is2DWork || featureLinesValidity.HasSurfaces) &&
                                     !_executed;

                GradingFeatureLinesLogger.Instance.LogOperation("FeatureLinesRequirementsCheck",
                    $"Feature lines requirements check: {(requirementsMet ? "Met" : "Not Met")}",
                    new Dictionary<string, object>
                    {
                        ["Is2DWork"] = is2DWork,
                        ["HasLayers"] = featureLinesValidity.HasLayers,
                        ["HasSurfaces"] = featureLinesValidity.HasSurfaces,
                        ["HasSites"] = featureLinesValidity.HasSites,
                        ["HasCorridors"] = featureLinesValidity.HasCorridors,
                        ["AlreadyExecuted"] = _executed,
                        ["CurrentCanExecute"] = _canExecute,
                        ["RequirementsMet"] = requirementsMet
                    });

                if (requirementsMet)
                {
                    try
                    {
                        GradingFeatureLinesLogger.Instance.LogOperation("EnableExecution",
                        "Setting canExecute to true based on met requirements");
                        // Set before the wizard check and before the review call, so it stays true
                        // even when review is skipped or throws.
                        _canExecute = true;

                        // If wizard-open processing is requested, skip launching the LayerNameReview dialog here.
                        var main = _gradingFeatureLinesBase;
                        // Only a work base can request wizard mode. Returning here leaves
                        // _executed false, so a later event that meets the requirements passes the
                        // guard again.
                        if (main != null && main.OpenWizardInsteadOfLayerNameReview)
                        {
                            return;
                        }

                        GradingFeatureLinesLogger.Instance.LogOperation("InitializeLayerNameReview",
                        "Starting layer name review initialization",
                        new Dictionary<string, object>
                        {
                            ["GradingFeatureLinesBaseIsNull"] = _gradingFeatureLinesBase == null
                        });

                        if (_gradingFeatureLinesBase != null)
                        {
                            // _executed is set only after the awaited review finishes. If the
                            // review throws, control jumps to the catch with _executed still
                            // false, so the next event can retry.
                            await _gradingFeatureLinesBase.RunInitializeLayerNameReviewAsync();
                            GradingFeatureLinesLogger.Instance.LogOperation("FeatureLinesRequirementsProcessComplete",
                                "Feature lines requirements processing completed");
                            _executed = true;
                        }
                        else if (_baseCommand != null)
                        {
                            await _baseCommand.RunInitializeLayerNameReviewAsync();
                            GradingFeatureLinesLogger.Instance.LogOperation("FeatureLinesRequirementsProcessComplete",
                                "Feature lines requirements processing completed");
                            _executed = true;
                        }
                        else
                        {
                            // With neither source present nothing runs and _executed stays false,
                            // but CanExecute has already been set to true.
                            GradingFeatureLinesLogger.Instance.LogOperation("FeatureLinesRequirementsProcessFailed",
                "Cannot initialize layer name review - gradingFeatureLinesBase is null");
                        }
                    }
                    catch (Exception ex)
                    {
                        // In an async void method, an exception that escapes is raised on the
                        // synchronization context, so this catch keeps review failures confined to
                        // the log.
                        GradingFeatureLinesLogger.Instance.LogError("FeatureLinesRequirementsProcessException",
                            "Exception occurred during feature lines requirements processing",
                            ex,
                            new Dictionary<string, object>
                            {
                                ["ExceptionType"] = ex.GetType().Name,
                                ["ExceptionMessage"] = ex.Message
                            });
                    }
                }
            }
            else
            {
                // An unexpected sender leaves CanExecute and _executed unchanged.
                GradingFeatureLinesLogger.Instance.LogOperation("InvalidFeatureLinesRequirementsSender",
                    "Received invalid sender type for feature lines requirements change event",
                    new Dictionary<string, object>
                    {
                        ["ExpectedType"] = typeof(FeatureLinesValidity).Name
                    });
            }
        }
    }
}
