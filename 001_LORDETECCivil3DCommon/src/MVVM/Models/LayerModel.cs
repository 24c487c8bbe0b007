/*
 * Holds the layer choices the user makes. LayerTableModel keeps one list of LayerModel per layer
 * category, each raising PropertyChanged when its property is assigned. Its AllSelectedLayers
 * dictionary, keyed by category, drives IsEmpty and AllSelectedLayerNames.
 * TryGetLayerPatternsByElementType reads a dictionary passed in by the caller and turns one
 * category's entries into a list of non-empty Value strings, logging each outcome. LayerModel
 * pairs a Name with a Value and notifies only on a real change.
 */
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.MVVM.Models
{
    /// <summary>
    /// Represents a layer table model with various layer types.
    /// </summary>
    public class LayerTableModel : ViewModelBase
    {
        /// <summary>
        /// One backing list per category. They all start null, and nothing in this class creates
        /// them.
        /// </summary>
        private List<LayerModel> _selectedLotLineLayer;
        private List<LayerModel> _selectedCurbLayer;
        private List<LayerModel> _selectedRightOfWayLayer;
        private List<LayerModel> _selectedEdgeOfPavementLayer;
        private List<LayerModel> _selectedCorridorCurbLayer;
        private List<LayerModel> _selectedCorridorEdgeOfPavementLayer;
        private List<LayerModel> _selectedRoadComboSurfaceLayer;
        private List<LayerModel> _selectedEdgeOfSwaleLayer;
        private List<LayerModel> _selectedRoadCenterLineLayer;
        /// <summary>
        /// Maps a category key to its chosen layers. The constructor assigns an empty dictionary,
        /// and IsEmpty, HasAny and AllSelectedLayerNames read only this field, not the per-category
        /// lists.
        /// </summary>
        private Dictionary<string, List<LayerModel>> _allSelectedLayers;
        private List<LayerModel> _selectedInvalidFeatureLineLayers;
        private List<LayerModel> _selectedInvalidExtendLayer;
        private List<LayerModel> _selectedInvalidSplitLayer;
        private List<LayerModel> _selectedInvalidAdjacentLayer;
        private List<LayerModel> _selectedInvalidOverlapLayers;
        private List<LayerModel> _existingBlockReferenceLayers;
        private List<LayerModel> _selectedSidewalkLayers;
        private List<LayerModel> _selectedPropertyLineLayers;
        private List<LayerModel> _selectedPondTopOfBankLayers;
        private List<LayerModel> _selectedBasinLayers;
        private List<LayerModel> _selectedLimitOfConstructionLayers;
        private List<LayerModel> _selectedWetlandBufferLineLayers;
        private List<string> _allSelectedLayerNames;
        private bool _autoTrimOverhangingLotlines;
        /// <summary>
        /// Starts at 1.2, inside the 0 to 1.5 range the setter clamps to; the field initializer
        /// does not go through the setter.
        /// </summary>
        private double _trimTolerance = 1.2;

        /// <summary>
        /// Gets a value indicating whether there are any selected layers.
        /// </summary>
        public bool IsEmpty => !HasAny();

        /// <summary>
        /// Each list setter stores the new reference and raises PropertyChanged even when the same
        /// list is assigned again. Changing items inside a list raises nothing, so a binding sees
        /// them only after the list is reassigned.
        /// </summary>
        public List<LayerModel> SelectedLotLineLayers
        {
            get => _selectedLotLineLayer;
            set 
            { 
                _selectedLotLineLayer = value; 
                OnPropertyChanged(nameof(SelectedLotLineLayers));
            }
        }

        public List<LayerModel> SelectedCurbLayers
        {
            get => _selectedCurbLayer;
            set
            {
                _selectedCurbLayer = value;
                OnPropertyChanged(nameof(SelectedCurbLayers));
            }
        }

        public List<LayerModel> SelectedRightOfWayLayers
        {
            get => _selectedRightOfWayLayer;
            set
            {
                _selectedRightOfWayLayer = value;
                OnPropertyChanged(nameof(SelectedRightOfWayLayers));
            }
        }

        public List<LayerModel> SelectedEdgeOfPavementLayers
        {
            get => _selectedEdgeOfPavementLayer;
            set
            {
                _selectedEdgeOfPavementLayer = value;
                OnPropertyChanged(nameof(SelectedEdgeOfPavementLayers));
            }
        }

        public List<LayerModel> SelectedCorridorCurbLayers
        {
            get => _selectedCorridorCurbLayer;
            set
            {
                _selectedCorridorCurbLayer = value;
                OnPropertyChanged(nameof(SelectedCorridorCurbLayers));
            }
        }

        public List<LayerModel> SelectedCorridorEdgeOfPavementLayers
        {
            get => _selectedCorridorEdgeOfPavementLayer;
            set
            {
                _selectedCorridorEdgeOfPavementLayer = value;
                OnPropertyChanged(nameof(SelectedCorridorEdgeOfPavementLayers));
            }
        }

        public List<LayerModel> SelectedRoadComboSurfaceLayers
        {
            get => _selectedRoadComboSurfaceLayer;
            set
            {
                _selectedRoadComboSurfaceLayer = value;
                OnPropertyChanged(nameof(SelectedRoadComboSurfaceLayers));
            }
        }

        public List<LayerModel> SelectedEdgeOfSwaleLayers
        {
            get => _selectedEdgeOfSwaleLayer;
            set
            {
                _selectedEdgeOfSwaleLayer = value;
                OnPropertyChanged(nameof(SelectedEdgeOfSwaleLayers));
            }
        }

        public List<LayerModel> SelectedRoadCenterLineLayers
        {
            get => _selectedRoadCenterLineLayer;
            set
            {
                _selectedRoadCenterLineLayer = value;
                OnPropertyChanged(nameof(SelectedRoadCenterLineLayers));
            }
        }

        /// <summary>
        /// Replacing the dictionary notifies, but adding or removing keys does not. IsEmpty and
        /// AllSelectedLayerNames are computed and raise no event of their own.
        /// </summary>
        public Dictionary<string, List<LayerModel>> AllSelectedLayers
        {
            get => _allSelectedLayers;
            set
            {
                _allSelectedLayers = value;
                OnPropertyChanged(nameof(AllSelectedLayers));
            }
        }
        
        public List<LayerModel> SelectedInvalidFeatureLineLayers
        {
            get => _selectedInvalidFeatureLineLayers;
            set
            {
                _selectedInvalidFeatureLineLayers = value;
                OnPropertyChanged(nameof(SelectedInvalidFeatureLineLayers));
            }
        }

        public List<LayerModel> SelectedInvalidExtensionsLayers
        {
            get => _selectedInvalidExtendLayer;
            set
            {
                _selectedInvalidExtendLayer = value;
                OnPropertyChanged(nameof(SelectedInvalidExtensionsLayers));
            }
        }
        
        public List<LayerModel> SelectedInvalidSplitLayers
        {
            get => _selectedInvalidSplitLayer;
            set
            {
                _selectedInvalidSplitLayer = value;
                OnPropertyChanged(nameof(SelectedInvalidSplitLayers));
            }
        }

        public List<LayerModel> SelectedInvalidAdjacentLayers
        {
            get => _selectedInvalidAdjacentLayer;
            set
            {
                _selectedInvalidAdjacentLayer = value;
                OnPropertyChanged(nameof(SelectedInvalidAdjacentLayers));
            }
        }

        public List<LayerModel> SelectedInvalidOverlapLayers
        {
            get => _selectedInvalidOverlapLayers;
            set
            {
                _selectedInvalidOverlapLayers = value;
                OnPropertyChanged(nameof(SelectedInvalidOverlapLayers));
            }
        }

        public List<LayerModel> ExistingBlockReferenceLayers
        {
            get => _existingBlockReferenceLayers;
            set
            {
                _existingBlockReferenceLayers = value;
                OnPropertyChanged(nameof(ExistingBlockReferenceLayers));
            }
        }

        public List<LayerModel> SelectedSidewalkLayers
        {
            get => _selectedSidewalkLayers;
            set
            {
                _selectedSidewalkLayers = value;
                OnPropertyChanged(nameof(SelectedSidewalkLayers));
            }
        }

        public List<LayerModel> SelectedPropertyLineLayers
        {
            get => _selectedPropertyLineLayers;
            set
            {
                _selectedPropertyLineLayers = value;
                OnPropertyChanged(nameof(SelectedPropertyLineLayers));
            }
        }

        public List<LayerModel> SelectedPondTopOfBankLayers
        {
            get => _selectedPondTopOfBankLayers;
            set
            {
                _selectedPondTopOfBankLayers = value;
                OnPropertyChanged(nameof(SelectedPondTopOfBankLayers));
            }
        }

        public List<LayerModel> SelectedBasinLayers
        {
            get => _selectedBasinLayers;
            set
            {
                _selectedBasinLayers = value;
                OnPropertyChanged(nameof(SelectedBasinLayers));
            }
        }
        public List<LayerModel> SelectedLimitOfConstructionLayers
        {
            get => _selectedLimitOfConstructionLayers;
            set
            {
                _selectedLimitOfConstructionLayers = value;
                OnPropertyChanged(nameof(SelectedLimitOfConstructionLayers));
            }
        }

        public List<LayerModel> SelectedWetlandBufferLineLayers
        {
            get => _selectedWetlandBufferLineLayers;
            set
            {
                _selectedWetlandBufferLineLayers = value;
                OnPropertyChanged(nameof(SelectedWetlandBufferLineLayers));
            }
        }

        

        /// <summary>
        /// Builds a new list from the dictionary keys on every read, in the dictionary's
        /// enumeration order. Callers can change the returned list without affecting
        /// AllSelectedLayers. It expects AllSelectedLayers to be non-null.
        /// </summary>
        public List<string> AllSelectedLayerNames
        {
            get
            {
                _allSelectedLayerNames = new List<string>();
                foreach (var layer in AllSelectedLayers.Keys)
                {
                    _allSelectedLayerNames.Add(layer);
                }
                return _allSelectedLayerNames;
            }
        }


        [Obsolete("AutoTrimOverhangingLotlines is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public bool AutoTrimOverhangingLotlines
        {
            get => _autoTrimOverhangingLotlines;
            set
            {
                _autoTrimOverhangingLotlines = value; 
                OnPropertyChanged(nameof(AutoTrimOverhangingLotlines));
            }
        }
        
        [Obsolete("TrimTolerance is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public double TrimTolerance
        {
            get => _trimTolerance;
            set
            {
                // Clamps to the range 0 to 1.5: 2.0 stores 1.5, -0.3 stores 0, and 0.8 stays 0.8.
                // PropertyChanged fires even when the clamped value equals the old one.
                var clamped = Math.Max(0, Math.Min(1.5, value));
                _trimTolerance = clamped;
                OnPropertyChanged(nameof(TrimTolerance));
            }
        }

        /// <summary>
        /// Only AllSelectedLayers is set here, so IsEmpty is true on a new instance and the
        /// per-category lists stay null.
        /// </summary>
        public LayerTableModel()
        {
            AllSelectedLayers = new Dictionary<string, List<LayerModel>>();
        }

        /// <summary>
        /// Checks if there are any selected layers.
        /// </summary>
        /// <returns>True if there are any selected layers; otherwise, false.</returns>
        private bool HasAny()
        {
            // Any() is true once at least one key exists, even if that key's list is empty.
            return AllSelectedLayers.Any();
        }

        /// <summary>
        /// Works only on the dictionary passed in, not on this instance's AllSelectedLayers. The
        /// result holds at most one entry, keyed by layerType, with that category's non-empty
        /// Values in their original order and duplicates kept. A missing type, or one whose layers
        /// all have a null or empty Value, gives an empty dictionary. Example: Values "C-CURB", ""
        /// and "C-CURB" give { layerType: ["C-CURB", "C-CURB"] }.
        /// </summary>
        public Dictionary<string, List<string>> TryGetLayerPatternsByElementType(Dictionary<string, List<LayerModel>> selectedLayers, string layerType)
        {
            Common.Loggers.GradingFeatureLinesLogger.Instance.LogOperation("TryGetLayerPatternsByElementType", 
                $"Getting layer patterns for element type: {layerType}", new Dictionary<string, object>
            {
                ["LayerType"] = layerType,
                ["SelectedLayersCount"] = selectedLayers?.Count ?? 0
            });
            var result = new Dictionary<string, List<string>>();
            // The log call above copes with a null selectedLayers, but this lookup needs a
            // non-null dictionary, and the list stored under layerType must be non-null for the
            // loop.
            if (selectedLayers.TryGetValue(layerType, out var layers))
            {
                Common.Loggers.GradingFeatureLinesLogger.Instance.LogOperation("LayerTypeFound", 
                    $"Found {layers.Count} layers for type: {layerType}");
                var patterns = new List<string>();
                foreach (var layer in layers)
                {
                    // Layers with a null or empty Value, such as ones built with only a name, are
                    // skipped rather than added as blank patterns.
                    if (!string.IsNullOrEmpty(layer.Value))
                    {
                        patterns.Add(layer.Value);
                    }
                }

                    // The key is added only when some pattern passed the filter, so callers can
                    // check whether the key is present to know that patterns exist.
                    if (patterns.Count > 0)
                    {
                        result[layerType] = patterns;
                        Common.Loggers.GradingFeatureLinesLogger.Instance.LogOperation("LayerPatternsCollected", 
                            $"Collected {patterns.Count} layer patterns for type: {layerType}", new Dictionary<string, object>
                    {
                        ["Patterns"] = string.Join(", ", patterns)
                    });
                }
                else
                    {
                        Common.Loggers.GradingFeatureLinesLogger.Instance.LogOperation("NoLayerPatternsFound", 
                            $"No valid layer patterns found for type: {layerType}");
                    }
            }
            else
            {
                Common.Loggers.GradingFeatureLinesLogger.Instance.LogOperation("LayerTypeNotFound", 
                    $"Layer type not found in the selected layers: {layerType}");
            }

            return result;
        }
    }



    /// <summary>
    /// Represents a layer model with a name and value.
    /// </summary>
    public class LayerModel : ViewModelBase, ILayerModel
    {
        private string _name;
        private string _value;
        private bool _mandatory;

        /// <summary>
        /// Name and Value compare as strings and raise PropertyChanged only on a real change;
        /// assigning the same text does nothing.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public string Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }

        /// <summary>
        /// Mandatory is stored without notifying, so a binding to it does not refresh when it
        /// changes later.
        /// </summary>
        public bool Mandatory
        {
            get { return _mandatory; }
            set
            {
                _mandatory = value;
            }
        }

        /// <summary>
        /// Goes through the setter, so Name notifies. Value stays null, and
        /// TryGetLayerPatternsByElementType skips this layer until a value is set.
        /// </summary>
        public LayerModel(string name)
        {
            Name = name;
        }
        public LayerModel(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
