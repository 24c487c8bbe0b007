/*
 * Holds the layers picked for each drawing element category, such as lot lines, curbs and swales,
 * as separate lists. It also keeps one dictionary that groups the selected layers by layer type.
 * Every setter swaps the reference and raises change notification through ViewModelBase. IsEmpty
 * and the name list are worked out only from that dictionary. TryGetLayerPatternsByElementType
 * reads a dictionary of the same shape passed in by the caller and collects the non-empty layer
 * values for one type. It logs each outcome through GradingFeatureLinesLogger. Two obsolete trim
 * settings are still kept here.
 */
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.MVVM.Models
{
    /// <summary>
    /// Represents a model for storing selected and mapped layers for various commands.
    /// </summary>
    public class LayerTableModel : ViewModelBase
    {
        /// <summary>
        /// Each category keeps its own list, which starts as null until a caller assigns one; none
        /// of these lists feeds IsEmpty or AllSelectedLayerNames.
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
        /// The only field created in the constructor, so it starts as an empty dictionary rather
        /// than null; its keys are layer-type names and its values the layers chosen for that type.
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
        /// <summary>
        /// Rebuilt from scratch on every read of AllSelectedLayerNames, so the field only ever
        /// holds the result of the last read.
        /// </summary>
        private List<string> _allSelectedLayerNames;
        private bool _autoTrimOverhangingLotlines;
        /// <summary>
        /// The starting value 1.2 is assigned directly and does not pass through the clamping
        /// setter.
        /// </summary>
        private double _trimTolerance = 1.2;

        /// <summary>
        /// Checks if the model is completely empty.
        /// </summary>
        public bool IsEmpty => !HasAny();

        #region Add New Layer

        /// <summary>
        /// Gets or sets the list of lot line layer models.
        /// </summary>
        public List<LayerModel> SelectedLotLineLayers
        {
            get => _selectedLotLineLayer;
            set
            {
                // Setters like this one raise PropertyChanged on every assignment, even when the
                // same list is assigned again. Adding to or removing from the list in place raises
                // nothing, so bound views see changes only when a new list is assigned.
                _selectedLotLineLayer = value;
                OnPropertyChanged(nameof(SelectedLotLineLayers));
            }
        }
        /// <summary>
        /// Gets or sets the list of curb layer models.
        /// </summary>
        public List<LayerModel> SelectedCurbLayers
        {
            get => _selectedCurbLayer;
            set
            {
                _selectedCurbLayer = value;
                OnPropertyChanged(nameof(SelectedCurbLayers));
                
            }
        }

        /// <summary>
        /// Gets or sets the list of road right of way layer models.
        /// </summary>
        public List<LayerModel> SelectedRightOfWayLayers
        {
            get => _selectedRightOfWayLayer;
            set
            {
                _selectedRightOfWayLayer = value;
                OnPropertyChanged(nameof(SelectedRightOfWayLayers));
            }
        }

        /// <summary>
        /// Gets or sets the list of road edge of pavement layer models.
        /// </summary>
        public List<LayerModel> SelectedEdgeOfPavementLayers 
        {
            get => _selectedEdgeOfPavementLayer;
            set
            {
                _selectedEdgeOfPavementLayer = value;
                OnPropertyChanged(nameof(SelectedEdgeOfPavementLayers));
            }
        }

        /// <summary>
        /// Gets or sets the list of corridor curb layer models.
        /// </summary>
        public List<LayerModel> SelectedCorridorCurbLayers
        {
            get => _selectedCorridorCurbLayer;
            set
            {
                _selectedCorridorCurbLayer = value;
                OnPropertyChanged(nameof(SelectedCorridorCurbLayers));
            }
        }
        /// <summary>
        /// Gets or sets the list of corridor edge of pavement layer models.
        /// </summary>
        public List<LayerModel> SelectedCorridorEdgeOfPavementLayers
        {
            get => _selectedCorridorEdgeOfPavementLayer;
            set
            {
                _selectedCorridorEdgeOfPavementLayer = value;
                OnPropertyChanged(nameof(SelectedCorridorEdgeOfPavementLayers));
            }
        }

        /// <summary>
        /// Gets or sets the list of road combo surface layer models.
        /// </summary>
        public List<LayerModel> SelectedRoadComboSurfaceLayers
        {
            get => _selectedRoadComboSurfaceLayer;
            set
            {
                _selectedRoadComboSurfaceLayer = value;
                OnPropertyChanged(nameof(SelectedRoadComboSurfaceLayers));
            }
        }

        /// <summary>
        /// Gets or sets the list of road edge of swale layer models.
        /// </summary>
        public List<LayerModel> SelectedEdgeOfSwaleLayers
        {
            get => _selectedEdgeOfSwaleLayer;
            set
            {
                _selectedEdgeOfSwaleLayer = value;
                OnPropertyChanged(nameof(SelectedEdgeOfSwaleLayers));
            }
        }

        /// <summary>
        /// Gets or sets the list of road centerline layer models.
        /// </summary>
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
        /// Holds the grouped selections that IsEmpty and AllSelectedLayerNames read; assigning a
        /// new dictionary notifies, but adding keys to the current one does not.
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

        /// <summary>
        /// This and the other invalid-category lists below follow the same pattern: swap the
        /// reference and notify, with no equality check.
        /// </summary>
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
                _selectedInvalidOverlapLayers= value;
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
                OnPropertyChanged(nameof (SelectedPondTopOfBankLayers));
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
        /// Stores list of all selected/mapped layer names.
        /// </summary>
        public List<string> AllSelectedLayerNames 
        { 
            get
            {
                // A fresh list is made on every read, so callers get a snapshot of the keys that
                // later dictionary changes don't alter; the returned strings are the dictionary's
                // type keys, not LayerModel names.
                _allSelectedLayerNames = new();
                // Keys come back in the dictionary's enumeration order; an empty dictionary yields
                // an empty list rather than null.
                foreach (var layerName in AllSelectedLayers.Keys)
                {
                    _allSelectedLayerNames.Add(layerName);
                }
                return _allSelectedLayerNames;
            }
            
        }

        /// <summary>
        /// Gets or sets a value indicating whether to automatically trim overhanging lotlines.
        /// </summary>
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

        /// <summary>
        /// Gets or sets the trim tolerance value (clamped between 0 and 1.5).
        /// </summary>
        [Obsolete("TrimTolerance is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public double TrimTolerance 
        {
            get => _trimTolerance; 
            set 
            { 
                // Limits the value to the range 0 to 1.5 before storing it: 2.0 is stored as 1.5,
                // -0.3 as 0, and 0.8 is kept as it is.
                double clampedTolerance = Math.Max(0, Math.Min(1.5, value));
                _trimTolerance = clampedTolerance;
                OnPropertyChanged(nameof(TrimTolerance));
            } 
        }
        #endregion
        /// <summary>
        /// Initializes a new instance of the <see cref="LayerTableModel"/> class.
        /// </summary>
        public LayerTableModel()
        {
            // Assigning through the property rather than the field also raises a change
            // notification during construction; after this, HasAny can call Any() without a null
            // check as long as no caller assigns null later.
            AllSelectedLayers = new Dictionary<string, List<LayerModel>>();
        }

        // Helper method to determine if the model has any selected layers
        private bool HasAny()
        {
            // Looks only at whether the grouped dictionary has any key. A key mapped to an empty
            // list still counts as non-empty, and filled category lists alone do not.
            return AllSelectedLayers.Any();
        }

        /// <summary>
        /// Gets layer patterns for a specific layer type like Curb, Swale, ComboSurface
        /// </summary>
        /// <param name="selectedLayers">Dictionary containing all selected layers</param>
        /// <param name="layerType">The layer type to retrieve (e.g., "Curb", "Swale", "ComboSurface")</param>
        /// <returns>Dictionary containing the layer type and its associated patterns</returns>
        public Dictionary<string, List<string>> TryGetLayerPatternsByElementType(Dictionary<string,
            List<LayerModel>> selectedLayers, string layerType)
        {
            // The log records the requested type and the number of entries in the passed
            // dictionary, with 0 standing in for a null dictionary in the log only.
            GradingFeatureLinesLogger.Instance.LogOperation("TryGetLayerPatternsByElementType", $"Getting layer patterns for element type: {layerType}", new Dictionary<string, object>
            {
                { "LayerType", layerType },
                { "SelectedLayersCount", selectedLayers?.Count ?? 0 }
            });

            Dictionary<string, List<string>> layerPatterns = new();

            // The lookup uses the passed-in dictionary, not AllSelectedLayers, so a caller can
            // query any dictionary of the same shape; the key match follows that dictionary's own
            // comparer.
            if (selectedLayers.TryGetValue(layerType, out var layers))
            {
                GradingFeatureLinesLogger.Instance.LogOperation("LayerTypeFound", $"Found {layers.Count} layers for type: {layerType}", null);

                List<string> layerValues = new List<string>();
                foreach (var layer in layers)
                {
                    // Layers with a null or empty Value are skipped. Duplicate values are kept,
                    // and the layers' order is preserved.
                    if (!string.IsNullOrEmpty(layer.Value))
                    {
                        layerValues.Add(layer.Value);
                    }
                }

                // The type key is added only when at least one value survived, so callers can test
                // the result with TryGetValue or Count instead of checking for an empty list.
                if (layerValues.Count > 0)
                {
                    layerPatterns[layerType] = layerValues;
                    GradingFeatureLinesLogger.Instance.LogOperation("LayerPatternsCollected", $"Collected {layerValues.Count} layer patterns for type: {layerType}", new Dictionary<string, object>
                    {
                        { "Patterns", string.Join(", ", layerValues) }
                    });
                }
                else
                {
                    GradingFeatureLinesLogger.Instance.LogOperation("NoLayerPatternsFound", $"No valid layer patterns found for type: {layerType}", null);
                }
            }
            else
            {
                GradingFeatureLinesLogger.Instance.LogOperation("LayerTypeNotFound", $"Layer type not found in the selected layers: {layerType}", null);
            }

            // The result has either one entry keyed by layerType or none. For example, layers for
            // "Curb" with values "A" and "" give {"Curb": ["A"]}, while a missing type or
            // all-empty values give an empty dictionary.
            return layerPatterns;
        }
    }
}
