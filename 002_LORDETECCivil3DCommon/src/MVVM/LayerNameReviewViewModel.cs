/*
 * Connects a layer-picking page hosted in WebView2 to Civil 3D grading work. The constructors take
 * the drawing's layer, surface, corridor, block-reference and site lists, and optionally a
 * feature-line work base or a grading check command. OnLoaded sends the page those choices
 * together with the project name, the project id and a 2D/3D flag. OnSave parses the page's reply
 * and rebuilds SelectedLayers.AllSelectedLayers from it, then adds five fixed invalid-layer
 * groups. It also pushes tolerances to DocumentManager and the project id and surface to whichever
 * owner exists, then lets that owner collect the result. With a check command, OnSave also starts
 * a three-step run: site model, check, review.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services;
using Core;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Commands.Base;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.MVVM;
using LORDETEC.Civil3D.Contracts;
using Autodesk.AutoCAD.DatabaseServices;

namespace LORDETEC.Civil3D.Common.MVVM
{
    /// <summary>
    /// The Selected* setters write through SelectedLayers, so every constructor that supports them
    /// creates a LayerTableModel first. Only the parameterless constructor leaves it null.
    /// </summary>
    public class LayerNameReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared logger instance; nearly every step below logs its start, outcome and counts
        /// through it.
        /// </summary>
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// True when Layers or SurfaceLayers has at least one entry; a null list counts as empty.
        /// For example, no layers and one surface gives true. When false, OnLoaded and OnSave both
        /// return early without touching the page or the selections.
        /// </summary>
        private bool _canExecute => (_layers?.Any() ?? false) || (_surfaceLayers?.Any() ?? false);

        private ObservableCollection<LayerModel> _editableLayers;
        public ObservableCollection<LayerModel> EditableLayers
        {
            get { return _editableLayers; }
            set { _editableLayers = value; OnPropertyChanged(nameof(EditableLayers)); }
        }

        private bool _isHistoricalDataExtractorToolUI;
        public bool IsHistoricalDataExtractorToolUI
        {
            get { return _isHistoricalDataExtractorToolUI; }
            set { _isHistoricalDataExtractorToolUI = value; OnPropertyChanged(nameof(IsHistoricalDataExtractorToolUI)); }
        }

        /// <summary>
        /// Always the inverse of IsHistoricalDataExtractorToolUI; it has no backing field of its
        /// own.
        /// </summary>
        public bool IsGradingFeaturelineToolUI
        { get { return !_isHistoricalDataExtractorToolUI; } }

        /// <summary>
        /// Source of the curve-layer choices that OnLoaded sends to the page, and one of the two
        /// lists that _canExecute checks.
        /// </summary>
        private List<LayerModel> _layers;
        public List<LayerModel> Layers
        {
            get { return _layers; }
            set { _layers = value; OnPropertyChanged(nameof(Layers)); }
        }
        /// <summary>
        /// Source of the surface choices sent to the page; the other list that _canExecute checks.
        /// </summary>
        private List<LayerModel> _surfaceLayers;
        public List<LayerModel> SurfaceLayers
        {
            get { return _surfaceLayers; }
            set { _surfaceLayers = value; OnPropertyChanged(nameof(SurfaceLayers)); }
        }
        /// <summary>
        /// Only each site's Name is sent to the page. The site chosen there comes back by name
        /// through the site key in ProcessLayerSelections.
        /// </summary>
        private List<SiteModel> _sites;
        public List<SiteModel> Sites
        {
            get { return _sites; }
            set { _sites = value; OnPropertyChanged(nameof(Sites)); }
        }

        /// <summary>
        /// Its values become the corridors list sent to the page. The corridor-code constructor
        /// sets it through this setter, so that assignment raises a change notification.
        /// </summary>
        private List<LayerModel> _corridorFeatureLineLayers;
        public List<LayerModel> CorridorFeatureLineLayers
        {
            get { return _corridorFeatureLineLayers; }
            set { _corridorFeatureLineLayers = value; OnPropertyChanged(nameof(CorridorFeatureLineLayers)); }
        }

        /// <summary>
        /// Every Selected* property from here down keeps its own field and copies the same value
        /// onto the same-named property of SelectedLayers. This lets bindings on either object see
        /// one selection.
        /// </summary>
        private List<LayerModel>? _selectedLotLineLayers;
        public List<LayerModel>? SelectedLotLineLayers
        {
            get { return _selectedLotLineLayers; }
            set
            {
                _selectedLotLineLayers = value;
                // Throws if SelectedLayers is still null, which is the case only after the
                // parameterless constructor.
                SelectedLayers.SelectedLotLineLayers = value;

                OnPropertyChanged(nameof(SelectedLotLineLayers));
            }
        }

        private List<LayerModel>? _selectedCurbLayer;

        public List<LayerModel>? SelectedCurbLayers
        {
            get { return _selectedCurbLayer; }
            set
            {
                _selectedCurbLayer = value;
                SelectedLayers.SelectedCurbLayers = value;

                OnPropertyChanged(nameof(SelectedCurbLayers));
            }
        }

        private List<LayerModel>? _selectedRightOfWayLayer;

        public List<LayerModel>? SelectedRightOfWayLayers
        {
            get { return _selectedRightOfWayLayer; }
            set
            {
                _selectedRightOfWayLayer = value;
                SelectedLayers.SelectedRightOfWayLayers = value;

                OnPropertyChanged(nameof(SelectedRightOfWayLayers));
            }
        }

        private List<LayerModel>? _selectedEdgeOfPavementLayer;
        public List<LayerModel>? SelectedEdgeOfPavementLayers
        {
            get { return _selectedEdgeOfPavementLayer; }
            set
            {
                _selectedEdgeOfPavementLayer = value;
                SelectedLayers.SelectedEdgeOfPavementLayers = value;

                OnPropertyChanged(nameof(SelectedEdgeOfPavementLayers));
            }
        }

        private List<LayerModel>? _selectedEdgeOfSwaleLayer;
        public List<LayerModel>? SelectedEdgeOfSwaleLayers
        {
            get { return _selectedEdgeOfSwaleLayer; }
            set
            {
                _selectedEdgeOfSwaleLayer = value;
                SelectedLayers.SelectedEdgeOfSwaleLayers = value;

                OnPropertyChanged(nameof(SelectedEdgeOfSwaleLayers));
            }
        }

        private List<LayerModel>? _selectedCorridorCurbLayer;
        public List<LayerModel>? SelectedCorridorCurbLayers
        {
            get { return _selectedCorridorCurbLayer; }
            set
            {
                _selectedCorridorCurbLayer = value;
                SelectedLayers.SelectedCorridorCurbLayers = value;

                OnPropertyChanged(nameof(SelectedCorridorCurbLayers));
            }
        }

        private List<LayerModel>? _selectedCorridorEdgeOfPavementLayer;
        public List<LayerModel>? SelectedCorridorEdgeOfPavementLayers
        {
            get { return _selectedCorridorEdgeOfPavementLayer; }
            set
            {
                _selectedCorridorEdgeOfPavementLayer = value;
                SelectedLayers.SelectedCorridorEdgeOfPavementLayers = value;

                OnPropertyChanged(nameof(SelectedCorridorEdgeOfPavementLayers));
            }
        }

        private List<LayerModel>? _selectedRoadComboSurfaceLayer;
        public List<LayerModel>? SelectedRoadComboSurfaceLayers
        {
            get { return _selectedRoadComboSurfaceLayer; }
            set
            {
                _selectedRoadComboSurfaceLayer = value;
                SelectedLayers.SelectedRoadComboSurfaceLayers = value;

                OnPropertyChanged(nameof(SelectedRoadComboSurfaceLayers));
            }
        }

        private List<LayerModel>? _selectedRoadCenterLineLayer;
        public List<LayerModel>? SelectedRoadCenterLineLayers
        {
            get { return _selectedRoadCenterLineLayer; }
            set
            {
                _selectedRoadCenterLineLayer = value;
                SelectedLayers.SelectedRoadCenterLineLayers = value;

                OnPropertyChanged(nameof(SelectedRoadCenterLineLayers));
            }
        }

        /// <summary>
        /// The SelectedInvalid* properties write the matching SelectedInvalid* members of
        /// SelectedLayers. AddInvalidLayers fills the invalid groups of AllSelectedLayers directly
        /// and does not pass through these setters.
        /// </summary>
        private List<LayerModel>? _selectedInvalidFeatureLineLayers;
        public List<LayerModel>? SelectedInvalidFeatureLineLayers
        {
            get { return _selectedInvalidFeatureLineLayers; }
            set
            {
                _selectedInvalidFeatureLineLayers = value;
                SelectedLayers.SelectedInvalidFeatureLineLayers = value;

                OnPropertyChanged(nameof(SelectedInvalidFeatureLineLayers));
            }
        }

        private List<LayerModel>? _selectedInvalidExtensionsLayers;
        public List<LayerModel>? SelectedInvalidExtensionsLayers
        {
            get { return _selectedInvalidExtensionsLayers; }
            set
            {
                _selectedInvalidExtensionsLayers = value;
                SelectedLayers.SelectedInvalidExtensionsLayers = value;

                OnPropertyChanged(nameof(SelectedInvalidExtensionsLayers));
            }
        }

        private List<LayerModel>? _selectedInvalidSplitLayers;
        public List<LayerModel>? SelectedInvalidSplitLayers
        {
            get { return _selectedInvalidSplitLayers; }
            set
            {
                _selectedInvalidSplitLayers = value;
                SelectedLayers.SelectedInvalidSplitLayers = value;

                OnPropertyChanged(nameof(SelectedInvalidSplitLayers));
            }
        }

        private List<LayerModel>? _selectedInvalidAdjacentLayers;
        public List<LayerModel>? SelectedInvalidAdjacentLayers
        {
            get { return _selectedInvalidAdjacentLayers; }
            set
            {
                _selectedInvalidAdjacentLayers = value;
                SelectedLayers.SelectedInvalidAdjacentLayers = value;

                OnPropertyChanged(nameof(SelectedInvalidAdjacentLayers));
            }
        }

        private List<LayerModel>? _selectedInvalidOverlapLayers;
        public List<LayerModel>? SelectedInvalidOverlapLayers
        {
            get { return _selectedInvalidOverlapLayers; }
            set
            {
                _selectedInvalidOverlapLayers = value;
                SelectedLayers.SelectedInvalidOverlapLayers = value;

                OnPropertyChanged(nameof(SelectedInvalidOverlapLayers));
            }
        }

        /// <summary>
        /// All constructors that accept block-reference layers assign the backing field directly,
        /// so the setter below does not run at construction time.
        /// </summary>
        private List<LayerModel>? _existingBlockReferenceLayers;

        public List<LayerModel>? ExistingBlockReferenceLayers
        {
            get { return _existingBlockReferenceLayers; }
            set
            {
                _existingBlockReferenceLayers = value;
                SelectedLayers.SelectedInvalidAdjacentLayers = value;

                OnPropertyChanged(nameof(ExistingBlockReferenceLayers));
            }
        }

        private List<LayerModel>? _selectedSidewalkLayers;
        public List<LayerModel>? SelectedSidewalkLayers
        {
            get { return _selectedSidewalkLayers; }
            set
            {
                _selectedSidewalkLayers = value;
                SelectedLayers.SelectedSidewalkLayers = value;

                OnPropertyChanged(nameof(SelectedSidewalkLayers));
            }
        }

        private List<LayerModel>? _selectedPropertyLineLayers;
        public List<LayerModel>? SelectedPropertyLineLayers
        {
            get { return _selectedPropertyLineLayers; }
            set
            {
                _selectedPropertyLineLayers = value;
                SelectedLayers.SelectedPropertyLineLayers = value;
                OnPropertyChanged(nameof(SelectedPropertyLineLayers));
            }
        }

        private List<LayerModel>? _selectedPondTopOfBankLayers;
        public List<LayerModel>? SelectedPondTopOfBankLayers
        {
            get { return _selectedPondTopOfBankLayers; }
            set
            {
                _selectedPondTopOfBankLayers = value;
                SelectedLayers.SelectedPondTopOfBankLayers = value;
                OnPropertyChanged(nameof(SelectedPondTopOfBankLayers));
            }
        }

        private List<LayerModel>? _selectedBasinLayers;
        public List<LayerModel>? SelectedBasinLayers
        {
            get { return _selectedBasinLayers; }
            set
            {
                _selectedBasinLayers = value;
                SelectedLayers.SelectedBasinLayers = value;
                OnPropertyChanged(nameof(SelectedBasinLayers));
            }
        }

        private List<LayerModel>? _selectedLimitOfConstructionLayers;
        public List<LayerModel>? SelectedLimitOfConstructionLayers
        {
            get { return _selectedLimitOfConstructionLayers; }
            set
            {
                _selectedLimitOfConstructionLayers = value;
                SelectedLayers.SelectedLimitOfConstructionLayers = value;
                OnPropertyChanged(nameof(SelectedLimitOfConstructionLayers));
            }
        }

        private List<LayerModel>? _selectedWetlandBufferLineLayers;
        public List<LayerModel>? SelectedWetlandBufferLineLayers
        {
            get { return _selectedWetlandBufferLineLayers; }
            set
            {
                _selectedWetlandBufferLineLayers = value;
                SelectedLayers.SelectedWetlandBufferLineLayers = value;
                OnPropertyChanged(nameof(SelectedWetlandBufferLineLayers));
            }
        }

        /// <summary>
        /// Raw reply from the page, keyed by layer group name, with each key holding the layer
        /// names chosen for it. OnSave replaces the whole dictionary, and ProcessLayerSelections
        /// and ProcessLayerSelection read from it.
        /// </summary>
        public Dictionary<string, List<string>> SelectedLayersFromReact = new Dictionary<string, List<string>>();

        private bool _autoTrimOverhangingLotlines;
        
        [Obsolete("AutoTrimOverhangingLotlines is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public bool AutoTrimOverhangingLotlines
        {
            get { return _autoTrimOverhangingLotlines; }
            // Besides storing the flag, the setter pushes it to
            // DocumentManager.CFBAutoTrimOverhangingLotlines, so changing it has effects outside
            // this object.
            set
            {
                _autoTrimOverhangingLotlines = value;
                DocumentManager.CFBAutoTrimOverhangingLotlines = value;

                OnPropertyChanged(nameof(AutoTrimOverhangingLotlines));
            }
        }

        /// <summary>
        /// The default of 1.2 lies inside the 0.0–1.5 range the setter enforces. Because the field
        /// is set directly, DocumentManager.ErrorOffset is not updated until the setter runs.
        /// </summary>
        private double _trimTolerance = 1.2;

        /// <summary>
        /// Max delta in feet where overhanging lot lines can be trimmed back to the curb.
        /// Range 0.0 - 1.5 feet.
        /// </summary>
        [Obsolete("TrimTolerance is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public double TrimTolerance
        {
            get { return _trimTolerance; }
            set
            {
                // Clamps to [0.0, 1.5]. For example, 2.0 becomes 1.5, -0.3 becomes 0.0, and 0.8
                // stays 0.8.
                double clamped = Math.Max(0.0, Math.Min(1.5, value));
                _trimTolerance = clamped;
                // Only the clamped value reaches DocumentManager.ErrorOffset.
                DocumentManager.ErrorOffset = clamped;
                OnPropertyChanged(nameof(TrimTolerance));
            }
        }

        /// <summary>
        /// Set in ProcessLayerSelections from the site key. RunGetSiteModel skips site
        /// initialisation only while it is null.
        /// </summary>
        private SiteModel _selectedSiteName;
        public SiteModel SelectedSite
        {
            get { return _selectedSiteName; }
            set
            {
                // Notifies only when the new value differs by != from the current one. Assigning
                // the same instance again raises nothing.
                if (_selectedSiteName != value)
                {
                    _selectedSiteName = value;
                    OnPropertyChanged(nameof(SelectedSite));
                }
            }
        }

        /// <summary>
        /// Receives the mirrored Selected* values and, after OnSave, the AllSelectedLayers
        /// dictionary that GetSelectedLayers hands out.
        /// </summary>
        private LayerTableModel _selectedLayers;

        // Update SelectedLayers:
        public LayerTableModel SelectedLayers
        {
            get { return _selectedLayers; }
            set { _selectedLayers = value; OnPropertyChanged(nameof(SelectedLayers)); }
        }

        // Site creation properties
        private string _newSiteName;
        public string NewSiteName
        {
            get { return _newSiteName; }
            set { _newSiteName = value; OnPropertyChanged(nameof(NewSiteName)); }
        }

        private string _siteExistsMessage;
        public string SiteExistsMessage
        {
            get { return _siteExistsMessage; }
            set { _siteExistsMessage = value; OnPropertyChanged(nameof(SiteExistsMessage)); }
        }

        private bool _isSiteNameTextBoxEnabled;
        public bool IsSiteNameTextBoxEnabled
        {
            get { return _isSiteNameTextBoxEnabled; }
            set { _isSiteNameTextBoxEnabled = value; OnPropertyChanged(nameof(IsSiteNameTextBoxEnabled)); }
        }

        private GradingFeaturesLinesWorkBase _gradingFeatureLinesWorkBase;
        /// <summary>
        /// True for a 2D work base, or whenever a check command is present, so a command always
        /// takes the 2D path in OnSave. With neither owner, as in the second constructor, the value
        /// is false and OnSave takes the 3D path.
        /// </summary>
        private bool _isLineWork2D => _gradingFeatureLinesWorkBase is GradingFeatureLines2DWork || _baseGradingCheckCommand != null;

        private bool _allowCreateNewSite;
        public bool AllowCreateNewSite
        {
            get { return _allowCreateNewSite; }
            set
            {
                _allowCreateNewSite = value;
                // Setting IsSiteNameTextBoxEnabled raises that property's change before this
                // one's.
                IsSiteNameTextBoxEnabled = value; // Link both properties
                OnPropertyChanged(nameof(AllowCreateNewSite));
            }
        }
        /// <summary>
        /// Assigned only by the command constructor. When it is set and no work base exists,
        /// OnSave, RunGetSiteModel and the review step route their calls to it.
        /// </summary>
        private readonly BaseGradingCheckCommand _baseGradingCheckCommand;
        /// <summary>
        /// Work-base constructor. It stores the work base, which steers _isLineWork2D, and copies
        /// each list into a new List.
        /// </summary>
        public LayerNameReviewViewModel(
            GradingFeaturesLinesWorkBase gradingFeatureLinesWorkBase,
            List<LayerModel> layers, 
            List<LayerModel> surfaces, 
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            // The counts use ?. so logging survives a null argument, but the List copies below
            // then throw ArgumentNullException for that argument.
            _logger.LogOperation("LayerNameReviewViewModel.Constructor", 
                "Initializing LayerNameReviewViewModel with work base",
                new Dictionary<string, object>
                {
                    { "LayersCount", layers?.Count ?? 0 },
                    { "SurfacesCount", surfaces?.Count ?? 0 },
                    { "CorridorFeatureLineLayersCount", corridorFeatureLineLayers?.Count ?? 0 },
                    { "ExistingBlockReferencesCount", existingBlockReferencesLayers?.Count ?? 0 },
                    { "SitesCount", sites?.Count ?? 0 }
                });

            _gradingFeatureLinesWorkBase = gradingFeatureLinesWorkBase;
            _selectedLayers = new LayerTableModel();
            // Copies are made, so later changes to the caller's lists do not reach this object,
            // and the reverse holds too.
            _layers = new List<LayerModel>(layers);
            _surfaceLayers = new List<LayerModel>(surfaces);
            _corridorFeatureLineLayers = new List<LayerModel>(corridorFeatureLineLayers);
            _existingBlockReferenceLayers = new List<LayerModel>(existingBlockReferencesLayers);
            _sites = new List<SiteModel>(sites);
        }

        /// <summary>
        /// Same as the work-base constructor but without an owner. _isLineWork2D is false, and
        /// OnSave cannot start ExecuteCommandAsync or push a project id to an owner.
        /// </summary>
        public LayerNameReviewViewModel(
             List<LayerModel> layers,
             List<LayerModel> surfaces,
             List<LayerModel> corridorFeatureLineLayers,
             List<LayerModel> existingBlockReferencesLayers,
             List<SiteModel> sites)
        {
            _logger.LogOperation("LayerNameReviewViewModel.Constructor", 
                "Initializing LayerNameReviewViewModel without work base",
                new Dictionary<string, object>
                {
                    { "LayersCount", layers?.Count ?? 0 },
                    { "SurfacesCount", surfaces?.Count ?? 0 },
                    { "CorridorFeatureLineLayersCount", corridorFeatureLineLayers?.Count ?? 0 },
                    { "ExistingBlockReferencesCount", existingBlockReferencesLayers?.Count ?? 0 },
                    { "SitesCount", sites?.Count ?? 0 }
                });

            _selectedLayers = new LayerTableModel();
            _layers = new List<LayerModel>(layers);
            _surfaceLayers = new List<LayerModel>(surfaces);
            _corridorFeatureLineLayers = new List<LayerModel>(corridorFeatureLineLayers);
            _existingBlockReferenceLayers = new List<LayerModel>(existingBlockReferencesLayers);
            _sites = new List<SiteModel>(sites);
        }

        /// <summary>
        /// Only the corridor list and an empty SelectedLayers are set here; the Selected* setters
        /// write through SelectedLayers.
        /// </summary>
        public LayerNameReviewViewModel(List<LayerModel> corridorCodeNames)
        {
            _logger.LogOperation("LayerNameReviewViewModel.Constructor", 
                "Initializing LayerNameReviewViewModel with corridor code names",
                new Dictionary<string, object>
                {
                    { "CorridorCodeNamesCount", corridorCodeNames?.Count ?? 0 }
                });

            _selectedLayers = new LayerTableModel();
            // Layers and SurfaceLayers stay null here, so _canExecute is false and OnLoaded and
            // OnSave skip their work for this instance.
            CorridorFeatureLineLayers = corridorCodeNames;
        }

        /// <summary>
        /// Leaves every list and SelectedLayers null. _canExecute is false, and any Selected*
        /// setter would throw until SelectedLayers is assigned.
        /// </summary>
        public LayerNameReviewViewModel()
        {
            _logger.LogOperation("LayerNameReviewViewModel.Constructor", 
                "Initializing empty LayerNameReviewViewModel");
        }

        /// <summary>
        /// Command constructor. Unlike the others it does not log.
        /// </summary>
        public LayerNameReviewViewModel(
           BaseGradingCheckCommand baseGradingCheckCommand,
           List<LayerModel> layers,
           List<LayerModel> surfaces,
           List<LayerModel> CorridorFeatureLineLayers,
           List<LayerModel> existingBlockReferenceLayers,
           List<SiteModel> sites)
        {
            _selectedLayers = new LayerTableModel();
            _baseGradingCheckCommand = baseGradingCheckCommand;
            // Stores the caller's lists themselves rather than copies, so changes the caller makes
            // later show up here.
            _layers = layers;
            _surfaceLayers = surfaces;
            _corridorFeatureLineLayers = CorridorFeatureLineLayers;
            _existingBlockReferenceLayers = existingBlockReferenceLayers;
            _sites = sites;
        }

        /// <summary>
        /// Updates the AllSelectedLayers property of SelectedLayers based on the current selections
        /// </summary>
        private void UpdateAllSelectedLayers()
        {
            // Run after ProcessLayerSelections in both OnSave branches. It copies the trim
            // settings onto SelectedLayers, raises a notification named "AllSelectedLayers"
            // (nameof keeps only the last member name) on this object, and logs group and value
            // totals.
            _logger.LogOperation("UpdateAllSelectedLayers.Start", 
                "Starting update of all selected layers (using dynamic approach)",
                new Dictionary<string, object>
                {
                    {"IsLineWork2D", _isLineWork2D }
                });

            try
            {
                // Add trimming configuration
                _selectedLayers.AutoTrimOverhangingLotlines = AutoTrimOverhangingLotlines;
                // By the time this runs after OnSave, TrimTolerance holds the clamped value. This
                // copy therefore replaces any unclamped value OnSave wrote to SelectedLayers
                // earlier.
                _selectedLayers.TrimTolerance = TrimTolerance;

                // Update AllSelectedLayers property using the new dynamic system
                OnPropertyChanged(nameof(_selectedLayers.AllSelectedLayers));
                
                // TotalLayers sums the value counts across groups. For example, groups of 2, 1 and
                // 1 layers log 3 groups and 4 layers.
                _logger.LogOperation("UpdateAllSelectedLayers.Complete", 
                    "Completed update of all selected layers dynamically",
                    new Dictionary<string, object>
                    {
                        {"TotalLayerGroups", _selectedLayers.AllSelectedLayers?.Count ?? 0 },
                        {"TotalLayers", _selectedLayers.AllSelectedLayers?.Sum(g => g.Value.Count) ?? 0 }
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError("UpdateAllSelectedLayers.Error", 
                    "Failed to update selected layers", 
                    ex,
                    new Dictionary<string, object>
                    {
                        {"IsLineWork2D", _isLineWork2D }
                    });
                // Rethrown after logging so OnSave's own catch logs and rethrows it as well.
                throw;
            }
        }

        /// <summary>
        /// Registers three strings with the page's script: the layer choices as JSON, the WebSocket
        /// listener URL, and "2D" or "3D".
        /// </summary>
        public override void OnLoaded(WebView2 webView)
        {
            _logger.LogOperation("OnLoaded.Start", 
                "Starting WebView2 initialization",
                new Dictionary<string, object>
                {
                    { "CanExecute", _canExecute }
                });

            try
            {
                // With nothing to choose from, no host objects are registered and the page gets no
                // layer data.
                if (!_canExecute)
                {
                    _logger.LogOperation("OnLoaded.Skipped", 
                        "Skipping WebView2 initialization - cannot execute");
                    return;
                }

                // Each list gets an empty string at index 0. For example, layers "A" and "B"
                // become ["", "A", "B"]. The logged counts include that blank entry.
                var curveLayers = (Layers ?? new List<LayerModel>()).Select(l => l.Value).ToList();
                curveLayers.Insert(0, "");

                var surfaceLayers = (SurfaceLayers ?? new List<LayerModel>()).Select(l => l.Value).ToList();
                surfaceLayers.Insert(0, "");

                // A missing list becomes an empty source, so the page still gets a one-item list
                // holding only the blank entry.
                var sites = (Sites ?? new List<SiteModel>()).Select(l => l.Name).ToList();
                sites.Insert(0, "");

                var corridorNames = (CorridorFeatureLineLayers ?? new List<LayerModel>()).Select(l => l.Value).ToList();
                corridorNames.Insert(0, "");

                _logger.LogOperation("OnLoaded.PrepareData", 
                    "Prepared data for WebView2",
                    new Dictionary<string, object>
                    {
                        { "CurvesCount", curveLayers.Count },
                        { "SurfacesCount", surfaceLayers.Count },
                        { "SitesCount", sites.Count },
                        { "CorridorsCount", corridorNames.Count }
                    });

                // Get the project name for React
                string projectName = !string.IsNullOrEmpty(_gradingFeatureLinesWorkBase?.ProjectName)
                                        ? _gradingFeatureLinesWorkBase.ProjectName
                                        : Path.GetFileNameWithoutExtension(DocumentManager.ActiveDocument.Name);

                // Get the project ID for React
                bool hasExistingProject = !string.IsNullOrEmpty(PersistentFileIdService.GetPersistentFileId(DocumentManager.ActiveDocument));
                // hasExistingProject is read before this call because GetOrCreate may create the
                // id, which would make the check always true afterwards. The project name is the
                // work base's ProjectName if it is non-empty, and otherwise the active drawing's
                // file name without extension, so "Lot12.dwg" gives "Lot12".
                string projectId = PersistentFileIdService.GetOrCreatePersistentFileId(DocumentManager.ActiveDocument);
                
                _logger.LogOperation("OnLoaded.ProjectId", 
                    "Project ID information for frontend",
                    new Dictionary<string, object>
                    {
                        { "ProjectId", projectId },
                        { "HasExistingProject", hasExistingProject },
                        { "IsLineWork2D", _isLineWork2D }
                    });
                
                // Create project layers with project info including project ID
                    string projectLayersJson = JsonConvert.SerializeObject(new ProjectLayers(
                        curves: curveLayers,
                        surfaces: surfaceLayers,
                        sites: sites,
                        corridors: corridorNames,
                        dwgFileName: projectName,
                        projectId: projectId,
                        hasExistingProject: hasExistingProject));

                // The host objects are plain strings. The page has to parse "layers" as JSON
                // itself.
                webView.CoreWebView2.AddHostObjectToScript("layers", projectLayersJson);
                webView.CoreWebView2.AddHostObjectToScript("webSocketUrl", global::Core.WebSocketServerManager.ListenerUrl);
                // Derived from _isLineWork2D, so a check command always reports "2D".
                webView.CoreWebView2.AddHostObjectToScript("lineWorkType", _isLineWork2D ? "2D" : "3D");

                _logger.LogOperation("OnLoaded.Complete", 
                    "Completed WebView2 initialization");
            }
            catch (Exception ex)
            {
                _logger.LogError("OnLoaded.Error", 
                    "Failed to initialize WebView2", 
                    ex,
                    null);
                // The failure is logged and then rethrown, so the caller still sees it.
                throw;
            }
        }

        /// <summary>
        /// Looks up one group in SelectedLayersFromReact. It returns false and a null list when the
        /// key is absent.
        /// </summary>
        private bool TryGetLayersFromReact(string layerName, out List<string> layers)
        {
            _logger.LogOperation("TryGetLayersFromReact", 
                $"Attempting to get layers for '{layerName}'",
                new Dictionary<string, object>
                {
                    { "LayerName", layerName },
                    { "HasLayers", SelectedLayersFromReact.ContainsKey(layerName) }
                });

            return SelectedLayersFromReact.TryGetValue(layerName, out layers);
        }

        /// <summary>
        /// Keeps only entries that are neither null nor "". For example, ["", null, "C-CURB"] gives
        /// ["C-CURB"]. A null list passes the log step but fails at FindAll.
        /// </summary>
        private List<string> FindNoneNull(List<string> layers)
        {
            _logger.LogOperation("FindNoneNull", 
                "Filtering out null or empty layer names",
                new Dictionary<string, object>
                {
                    { "InputLayersCount", layers?.Count ?? 0 }
                });

            // FindAll already returns a new list, so the caller can change the result without
            // affecting SelectedLayersFromReact.
            var result = layers.FindAll(l => !string.IsNullOrEmpty(l)).ToList();
            
            _logger.LogOperation("FindNoneNull.Complete", 
                "Completed filtering of null or empty layer names",
                new Dictionary<string, object>
                {
                    { "ResultLayersCount", result.Count }
                });

            return result;
        }

        /// <summary>
        /// Receives the page's reply. It parses the reply, applies settings and the project id,
        /// rebuilds the selections, and hands them to the work base or command. The 2D branch
        /// returns before the host objects are removed.
        /// </summary>
        public override void OnSave(object obj, ViewModelBase viewModel = null, WebView2 webView = null)
        {
            _logger.LogOperation("OnSave.Start", 
                "Starting save operation",
                new Dictionary<string, object>
                {
                    { "ObjectValid", obj != null },
                    { "CanExecute", _canExecute }
                });

            try
            {
                // A null message or an instance with nothing to choose from leaves all state
                // unchanged.
                if (obj == null || !_canExecute)
                {
                    _logger.LogOperation("OnSave.Skipped", 
                        "Skipping save operation - invalid state",
                        new Dictionary<string, object>
                        {
                            { "ObjectValid", obj != null },
                            { "CanExecute", _canExecute }
                        });
                    return;
                }

                // Both parse attempts below use these settings, including the ObjectConverter.
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new ObjectConverter());

                // Convert WebMessage to string
                string jsonString = JsonConvert.SerializeObject(obj);
                // The incoming object is serialised back to JSON text first, so both typed parses
                // below read exactly the same string.
                GradingFeatureLinesLogger.Debug($"\nOnSave: Raw JSON received = {jsonString}");

                // Stays null if the typed parse fails. In that case only SelectedLayersFromReact
                // is refilled, by the fallback parse.
                LayerConfiguration layerConfig= null;
                // Any exception in this block, including a null layerConfig at the Layers read or
                // a throw from the project-id services, drops to the catch. The catch re-reads the
                // JSON as a plain group-to-names dictionary. Values assigned before the failure
                // stay in place.
                try
                {
                    layerConfig = JsonConvert.DeserializeObject<LayerConfiguration>(jsonString, settings);
                    GradingFeatureLinesLogger.Debug($"\nOnSave: LayerConfig.ProjectId = '{layerConfig?.ProjectId}'");
                    GradingFeatureLinesLogger.Debug($"\nOnSave: LayerConfig.ProjectName = '{layerConfig?.ProjectName}'");
                    // Replaces the whole selection dictionary. Groups absent from this reply
                    // disappear rather than keep older values.
                    SelectedLayersFromReact = layerConfig.Layers;
                    AutoTrimOverhangingLotlines = layerConfig.AutoTrimOverhangingLotlines;
                    // Passes through the clamping setter, while the line after next copies the raw
                    // value. For example, 2.0 leaves TrimTolerance at 1.5 but
                    // SelectedLayers.TrimTolerance at 2.0 until UpdateAllSelectedLayers copies 1.5
                    // over it.
                    TrimTolerance = layerConfig.TrimTolerance;
                    SelectedLayers.AutoTrimOverhangingLotlines = layerConfig.AutoTrimOverhangingLotlines;
                    SelectedLayers.TrimTolerance = layerConfig.TrimTolerance;
                    // These issue-length and overlap limits go straight to DocumentManager without
                    // range checks here.
                    DocumentManager.MaxIssueLengthToFlag = layerConfig.MaxIssueLengthToFlag;
                    DocumentManager.MinIssueLengthToFlag = layerConfig.MinIssueLengthToFlag;
                    DocumentManager.MaxOverlapTolerance = layerConfig.MaxOverlapTolerance;
                    
                    // Extract selected surface handle ID from frontend
                    if (!string.IsNullOrEmpty(layerConfig.SelectedSurfaceHandleId))
                    {
                        // Only logged at this point. The handle is used below, and only when a
                        // project id is also present.
                        _logger.LogOperation("OnSave.SurfaceInfo",
                            "Surface handle ID processed from frontend",
                            new Dictionary<string, object>
                            {
                                { "SelectedSurfaceHandleId", layerConfig.SelectedSurfaceHandleId }
                            });
                    }
                    
                    // Extract project ID from frontend and update file-based storage
                    if (!string.IsNullOrEmpty(layerConfig.ProjectId))
                            {
                                // A non-empty project id is stored for the drawing first. Existing
                                // data is then migrated under it, and the owner is updated last.
                                _logger.LogOperation("OnSave.ProjectId", 
                                    "Project ID received from frontend",
                                    new Dictionary<string, object>
                                    {
                                        { "ProjectId", layerConfig.ProjectId }
                                    });
                                
                                // Update the PersistentFileIdService with the project ID from frontend
                                PersistentFileIdService.UpdateProjectId(DocumentManager.ActiveDocument, layerConfig.ProjectId);
                                
                                // Migrate data from localStorage to new project ID
                                DataMigrationService.MigrateExistingData(DocumentManager.ActiveDocument, layerConfig.ProjectId);
                                
                                // Set the project ID and surface info on the work base for file operations
                                if (_gradingFeatureLinesWorkBase != null)
                                {
                                    // The work base wins when both owners could exist. An empty
                                    // handle gives an empty SelectedSurfaceHandleIds list rather
                                    // than a list holding "". The three Set* calls run after all
                                    // three assignments.
                                    _gradingFeatureLinesWorkBase.ProjectId = layerConfig.ProjectId;
                                    _gradingFeatureLinesWorkBase.ProjectName = layerConfig.ProjectName;
                                    _gradingFeatureLinesWorkBase.SelectedSurfaceHandleIds = 
                                        !string.IsNullOrEmpty(layerConfig.SelectedSurfaceHandleId) 
                                        ? new List<string> { layerConfig.SelectedSurfaceHandleId } 
                                        : new List<string>();
                                    _gradingFeatureLinesWorkBase.SetProjectIdInFileOperations();
                                    _gradingFeatureLinesWorkBase.SetProjectNameInFileOperations();
                                    _gradingFeatureLinesWorkBase.SetSelectedSurfaceInfoInFileOperations();
                                }
                                else if (_baseGradingCheckCommand != null)
                                {
                                    // Same updates for the check command, applied only when there
                                    // is no work base.
                                    _baseGradingCheckCommand.ProjectId = layerConfig.ProjectId;
                                    _baseGradingCheckCommand.ProjectName = layerConfig.ProjectName;
                                    _baseGradingCheckCommand.SelectedSurfaceHandleIds =
                                        !string.IsNullOrEmpty(layerConfig.SelectedSurfaceHandleId)
                                        ? new List<string> { layerConfig.SelectedSurfaceHandleId }
                                        : new List<string>();
                                    _baseGradingCheckCommand.SetProjectIdInFileOperations();
                                    _baseGradingCheckCommand.SetProjectNameInFileOperations();
                                    _baseGradingCheckCommand.SetSelectedSurfaceInfoInFileOperations();
                                }
                    }
                }
                catch
                {
                    // Deserialize into Dictionary<string, List<string>>
                    SelectedLayersFromReact = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(jsonString, settings);
                }
                
                // Counts groups rather than layers, so a dictionary with three keys logs 3
                // whatever their contents.
                _logger.LogOperation("OnSave.ProcessLayers", 
                    "Processing layer selections from React",
                    new Dictionary<string, object>
                    {
                        { "SelectedLayersCount", SelectedLayersFromReact?.Count ?? 0 },
                        { "AutoTrimOverhangingLotlines", AutoTrimOverhangingLotlines },
                        { "TrimTolerance", TrimTolerance }
                    });

                // Process all layer selections
                ProcessLayerSelections();

                // The 2D path stops here, so the later removal of the "layers" and "lineWorkType"
                // host objects and the completion log do not run.
                if (_isLineWork2D)
                {
                    _logger.LogOperation("OnSave.2DWork", "Processing 2D line work save");
                    // Runs after ProcessLayerSelections so the trim settings and notification
                    // refer to the freshly built dictionary.
                    UpdateAllSelectedLayers();
                    
                    // Collect selected layers for all methods
                    if (_gradingFeatureLinesWorkBase != null)
                    {
                        // A work base only collects the selections here. Its operations are not
                        // started from this method.
                        _gradingFeatureLinesWorkBase.CollectSelectedLayersFromViewModal();
                    }
                    else if (_baseGradingCheckCommand != null)
                    {
                        _baseGradingCheckCommand.CollectSelectedLayersFromViewModal();
                        // async void, so OnSave returns as soon as the first await inside starts.
                        // Its failures are logged there and never reach OnSave's catch.
                        ExecuteCommandAsync();
                    }
                    return;
                }

                _logger.LogOperation("OnSave.3DWork", "Processing 3D line work save");
                // Calls ProcessLayerSelections again on the same SelectedLayersFromReact.
                // AllSelectedLayers is rebuilt to the same content, and SelectedSite is replaced
                // by a new SiteModel.
                Process3DLayerSelections();
                UpdateAllSelectedLayers();
                // Skipped when there is no work base. The command path always returns in the 2D
                // branch above.
                _gradingFeatureLinesWorkBase?.CollectSelectedLayersFromViewModal();

                _logger.LogOperation("OnSave.Complete", 
                    "Completed save operation",
                    new Dictionary<string, object>
                    {
                        { "SelectedLayersCount", SelectedLayers.AllSelectedLayers?.Count ?? 0 }
                    });

                // Null-conditional calls, so a missing webView or CoreWebView2 skips the removal
                // quietly.
                webView?.CoreWebView2?.RemoveHostObjectFromScript("layers");
                webView?.CoreWebView2?.RemoveHostObjectFromScript("lineWorkType");
            }
            catch (Exception ex)
            {
                _logger.LogError("OnSave.Error", 
                    "Failed to save layer selections", 
                    ex,
                    new Dictionary<string, object>
                    {
                        { "ObjectValid", obj != null },
                        { "CanExecute", _canExecute }
                    });
                // Any failure from parsing, processing or collecting is logged with the entry
                // state and then rethrown.
                throw;
            }
        }

        /// <summary>
        /// Rebuilds SelectedLayers.AllSelectedLayers from the page's reply, sets SelectedSite from
        /// the site key if present, and then adds the invalid-layer groups. A null
        /// SelectedLayersFromReact fails at the debug log's Keys read.
        /// </summary>
        private void ProcessLayerSelections()
        {
            _logger.LogOperation("ProcessLayerSelections.Start", 
                "Processing all layer selections dynamically",
                new Dictionary<string, object>
                {
                    { "SelectedLayersFromReactCount", SelectedLayersFromReact?.Count ?? 0 }
                });

            try
            {
                // Debug: Log what layers were received from React
                _logger.LogOperation("ProcessLayerSelections.DebugReceived", 
                    "Layers received from React frontend",
                    new Dictionary<string, object>
                    {
                        { "LayerKeys", string.Join(", ", SelectedLayersFromReact.Keys) },
                        { "DetailedLayers", SelectedLayersFromReact.ToDictionary(kvp => kvp.Key, kvp => $"[{string.Join(", ", kvp.Value)}]") }
                    });

                // Register layers with LayerManager for display name lookup
                LayerManager.RegisterLayerJsonNames(SelectedLayersFromReact);

                // A fresh dictionary is built, so groups from an earlier save do not survive into
                // the new AllSelectedLayers.
                var processedLayers = new Dictionary<string, List<LayerModel>>();

                // Process each layer from React dynamically
                foreach (var kvp in SelectedLayersFromReact)
                {
                    string layerName = kvp.Key;
                    // Blank and null names are dropped before the group is considered.
                    var values = FindNoneNull(kvp.Value);

                    // A group whose names are all blank is left out entirely. For example,
                    // {"Curb": ["", "C-CURB"], "ROW": [""]} gives only "Curb", with one LayerModel
                    // built from ("Curb", "C-CURB").
                    if (values.Any())
                    {
                        processedLayers[layerName] = values.Select(value => new LayerModel(layerName, value)).ToList();
                        _logger.LogOperation("ProcessLayerSelections.LayerProcessed", 
                            $"Processed layer: {layerName}",
                            new Dictionary<string, object>
                            {
                                { "LayerName", layerName },
                                { "ValueCount", values.Count }
                            });
                    }
                }

                // Assigned before the site and invalid-layer steps, which read and extend this
                // same dictionary.
                SelectedLayers.AllSelectedLayers = processedLayers;

                // Handle site selection
                if (SelectedLayersFromReact.ContainsKey(LayerManager.SITE_JSON_NAME))
                {
                    // The site key is also kept as an ordinary group in AllSelectedLayers when it
                    // has a non-blank value. Here only its first non-blank name is used.
                    var siteValues = ProcessLayerSelection(LayerManager.SITE_JSON_NAME);
                    // With no non-blank site name, FirstOrDefault yields null. SelectedSite still
                    // becomes a new, non-null SiteModel, so RunGetSiteModel does not skip.
                    SelectedSite = new SiteModel(siteValues.FirstOrDefault());
                }

                // Runs after the React groups are in place, so the five fixed invalid groups
                // overwrite any same-named groups from the page.
                AddInvalidLayers();

                _logger.LogOperation("ProcessLayerSelections.Complete", 
                    "Completed processing all layer selections dynamically",
                    new Dictionary<string, object>
                    {
                        { "TotalLayersProcessed", processedLayers.Count }
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError("ProcessLayerSelections.Error", 
                    "Failed to process layer selections", 
                    ex,
                    new Dictionary<string, object>
                    {
                        { "SelectedLayersFromReactCount", SelectedLayersFromReact?.Count ?? 0 }
                    });
                throw;
            }
        }

        /// <summary>
        /// Adds or replaces five groups in AllSelectedLayers. Each holds a single LayerModel built
        /// with the group's name for both arguments, so after any save these five keys are always
        /// present.
        /// </summary>
        private void AddInvalidLayers()
        {
            // Create default invalid layer models dynamically
            var invalidLayerDefaults = new Dictionary<string, List<LayerModel>>
            {
                { LayerManager.InvalidFeatureLineLayerName, new() { new LayerModel(LayerManager.InvalidFeatureLineLayerName, LayerManager.InvalidFeatureLineLayerName) } },
                { LayerManager.InvalidExtendLayerName, new() { new LayerModel(LayerManager.InvalidExtendLayerName, LayerManager.InvalidExtendLayerName) } },
                { LayerManager.InvalidSplitLayerName, new() { new LayerModel(LayerManager.InvalidSplitLayerName, LayerManager.InvalidSplitLayerName) } },
                { LayerManager.InvalidAdjacentLayerName, new() { new LayerModel(LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerName) } },
                { LayerManager.InvalidOverlapLayerName, new() { new LayerModel(LayerManager.InvalidOverlapLayerName, LayerManager.InvalidOverlapLayerName) } }
            };

            foreach (var kvp in invalidLayerDefaults)
            {
                // The indexer assigns rather than adds, so a key already present is overwritten
                // and no duplicate-key exception occurs.
                SelectedLayers.AllSelectedLayers[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Returns the non-blank names stored under one key, or an empty list when the key is
        /// absent. Callers therefore never receive null.
        /// </summary>
        private List<string> ProcessLayerSelection(string layerName)
        {
            _logger.LogOperation("ProcessLayerSelection", 
                $"Processing layer selection for '{layerName}'");

            if (TryGetLayersFromReact(layerName, out var layers))
            {
                var result = FindNoneNull(layers);
                _logger.LogOperation("ProcessLayerSelection.Complete", 
                    $"Completed processing for '{layerName}'",
                    new Dictionary<string, object>
                    {
                        { "LayerName", layerName },
                        { "ResultCount", result.Count }
                    });
                return result;
            }

            _logger.LogOperation("ProcessLayerSelection.NoLayersFound", 
                $"No layers found for '{layerName}'");
            return new List<string>();
        }

        /// <summary>
        /// Used only on OnSave's 3D path. It delegates to ProcessLayerSelections and adds its own
        /// log and rethrow around it.
        /// </summary>
        private void Process3DLayerSelections()
        {
            _logger.LogOperation("Process3DLayerSelections.Start", 
                "Processing 3D layer selections dynamically");

            try
            {
                // Use the dynamic layer selection processing for all layers
                ProcessLayerSelections();
                
                _logger.LogOperation("Process3DLayerSelections.Complete", 
                    "Completed processing 3D layer selections dynamically",
                    new Dictionary<string, object>
                    {
                        { "TotalLayersProcessed", SelectedLayers.AllSelectedLayers?.Count ?? 0 }
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError("Process3DLayerSelections.Error", 
                    "Failed to process 3D layer selections", 
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Runs three steps in order for whichever owner exists, with the work base taking
        /// priority. Each step is awaited before the next starts. A failure in any step ends the
        /// sequence, is logged, and is not rethrown.
        /// </summary>
        public async void ExecuteCommandAsync()
        {
            _logger.LogOperation("ExecuteCommand.Start", 
                "Starting command execution",
                new Dictionary<string, object>
                {
                    { "WorkBaseValid", _gradingFeatureLinesWorkBase != null || _baseGradingCheckCommand != null }
                });

            // With neither owner set, nothing runs apart from the start log.
            if (_gradingFeatureLinesWorkBase != null)
            {
                try
                {
                    _logger.LogOperation("ExecuteCommand.RunOperations", 
                        "Running grading feature lines operations");
                    
                    // The site model is set up first, so the line-work step after it runs with the
                    // chosen site already initialised.
                    await new AsyncTask(RunGetSiteModel).OnStartOperationWithUIAsync();
                    await new AsyncTask(RunGradingFeatureLines2DLineWork).OnStartOperationWithUIAsync();
                    await new AsyncTask(RunGradingFeatureLinesPostWorkReview).OnStartOperationWithUIAsync();
                    
                    _logger.LogOperation("ExecuteCommand.Complete", 
                        "Completed command execution successfully");
                }
                catch (Exception ex)
                {
                    _logger.LogError("ExecuteCommand.Error", 
                        "Failed to execute command", 
                        ex,
                        new Dictionary<string, object>
                        {
                            { "WorkBaseValid", _gradingFeatureLinesWorkBase != null }
                        });
                    // Written to the debug log together with the exception, in addition to the
                    // structured error above.
                    string sTitle = "Failed to Run Grading Feature Lines Operations Checker";
                    GradingFeatureLinesLogger.Debug("RunGradingFeatureLinesOperations", sTitle, ex);
                }
            }else if (_baseGradingCheckCommand != null)
            {
                try
                {
                    _logger.LogOperation("ExecuteCommand.RunOperations", 
                        "Running grading feature lines operations");
                    
                    // The command sequence differs only in its middle step, which is Check on the
                    // command instead of the 2D line work.
                    await new AsyncTask(RunGetSiteModel).OnStartOperationWithUIAsync();
                    await new AsyncTask(RunGradingFeatureLinesCheck).OnStartOperationWithUIAsync();
                    await new AsyncTask(RunGradingFeatureLinesPostWorkReview).OnStartOperationWithUIAsync();

                    _logger.LogOperation("ExecuteCommand.Complete",
                        "Completed command execution successfully");
                }
                catch (Exception ex)
                {
                    _logger.LogError("ExecuteCommand.Error",
                        "Failed to execute command",
                        ex,
                        new Dictionary<string, object>
                        {
                            { "WorkBaseValid", _gradingFeatureLinesWorkBase != null }
                        });
                    string sTitle = "Failed to Run Grading Feature Lines Operations Checker";
                    GradingFeatureLinesLogger.Debug("RunGradingFeatureLinesOperations", sTitle, ex);
                }
            }
        }

        /// <summary>
        /// Runs only from the command branch of ExecuteCommandAsync, where the command is known to
        /// be non-null.
        /// </summary>
        private void RunGradingFeatureLinesCheck()
        {
            _baseGradingCheckCommand.Check();
        }

        /// <summary>
        /// Uses SelectedSite as set by ProcessLayerSelections. Only a null site skips the call.
        /// </summary>
        private void RunGetSiteModel()
        {
            // Only initialize site model if a site is selected
            if (SelectedSite == null)
            {
                _logger.LogOperation("RunGetSiteModel", 
                    "No site selected - skipping site model initialization");
                return;
            }

            _logger.LogOperation("RunGetSiteModel", 
                "Initializing site model");
                
            // The work base takes priority. The command is used only when no work base is set, and
            // both ExecuteCommandAsync branches guarantee that one of them exists.
            if (_gradingFeatureLinesWorkBase != null)
            {
                _gradingFeatureLinesWorkBase.InitializeSiteModel(SelectedSite);
                return;
            }

            _baseGradingCheckCommand.InitializeSiteModel(SelectedSite);
        }

        /// <summary>
        /// Hands out the live AllSelectedLayers dictionary, not a copy, whenever it has any group.
        /// Otherwise it returns a new empty dictionary and resetMetadata false.
        /// </summary>
        public override void GetSelectedLayers(out Dictionary<string, List<LayerModel>>? selectedLayers, out bool resetMetadata)
        {
            _logger.LogOperation("GetSelectedLayers",
                "Getting selected layers",
                new Dictionary<string, object>
                {
                    { "HasSelectedLayers", SelectedLayers.AllSelectedLayers.Any() }
                });

            // After any save that reached ProcessLayerSelections this is true, because
            // AddInvalidLayers always adds five groups.
            if (SelectedLayers.AllSelectedLayers.Any())
            {
                selectedLayers = SelectedLayers.AllSelectedLayers;
                // The inherited Reset value is passed on only when selections exist. The empty
                // case always reports false.
                resetMetadata = Reset; // Pass the reset state to the caller
                return;
            }
            
            resetMetadata = false;
            selectedLayers = new Dictionary<string, List<LayerModel>>();
        }

        /// <summary>
        /// Does nothing without a work base, so in the command sequence this step is never used in
        /// place of Check.
        /// </summary>
        private void RunGradingFeatureLines2DLineWork()
        {
            _logger.LogOperation("RunGradingFeatureLines2DLineWork", 
                "Running 2D line work operations");
            if (_gradingFeatureLinesWorkBase != null)
                _gradingFeatureLinesWorkBase.RunGradingFeatureLinesOperations();
        }

        private void RunGradingFeatureLinesPostWorkReview()
        {
            _logger.LogOperation("RunGradingFeatureLinesPostWorkReview", 
                "Running post-work review");
            if (_gradingFeatureLinesWorkBase != null)
            {
                // The work base's review is called and this method returns at once. The command's
                // review runs only when no work base is set.
                _gradingFeatureLinesWorkBase.RunGradingFeatureLinesReviewAsync();
                return;
            }

            _baseGradingCheckCommand.RunCheckReviewAsync();
        }
    }
}
