/*
 * Groups a project's geometry by block-lot element type, keyed by layer JSON names from the
 * LayerManager registry. The constructor first matches each registry name to the first pattern
 * group that contains it. It then fills thirteen fixed fields through the inherited
 * InitializeElements, and finally fills AdditionalLayerElements for every other matched registry
 * name. GetLayerElement and GetAllLayerElements read both stores by JSON name. The same thirteen
 * names therefore appear in the constructor, the skip set in InitializeAllDynamicLayers, the
 * switch and the map, and a new field must be added to all four or it is processed twice or missed
 * by lookups.
 */
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using BlockLotElementsStructure = global::Dtos.BlockLotElementsStructure;

namespace LORDETEC.Civil3D.Common
{
    public class BlockLotElements : ProjectWrappers
    {
        /// <summary>
        /// Each of these fields holds the result for one fixed registry name and is set once in the
        /// constructor. A name that matched no pattern group leaves its field at the default value
        /// of BlockLotElementsStructure rather than a result built from geometry.
        /// </summary>
        public BlockLotElementsStructure? LotLines;
        public BlockLotElementsStructure? RightOfAways;
        public BlockLotElementsStructure? Curbs;
        public BlockLotElementsStructure? EdgeOfPavements;
        public BlockLotElementsStructure? RoadCL;
        public BlockLotElementsStructure? EdgeOfSwale;
        public BlockLotElementsStructure? Sidewalks;
        public BlockLotElementsStructure? PropertyLines;
        public BlockLotElementsStructure? PondTopOfBanks;
        public BlockLotElementsStructure? Basins;
        public BlockLotElementsStructure? LimitOfGrades;
        public BlockLotElementsStructure? LimitOfExclusions;
        public BlockLotElementsStructure? WetlandBufferLines;
        
        // Dynamic layer support for layers without a dedicated field
        public Dictionary<string, BlockLotElementsStructure?> AdditionalLayerElements;

        /// <summary>
        /// The pattern list goes to the base class too, and the lookup built from it is shared by
        /// every initialization below, so the registry is scanned once per construction.
        /// AdditionalLayerElements is assigned only by the last call, so it stays null until the
        /// constructor finishes.
        /// </summary>
        public BlockLotElements(Dictionary<string, List<GeometryWrapperBase>> projectElements, List<Dictionary<string, List<string>>> blockLotElementsLayerPatterns) : base(projectElements, blockLotElementsLayerPatterns) 
        {
            // Create mapping from registry JSON names to block lot element dictionaries
            var layerPatternLookup = CreateLayerPatternLookup(blockLotElementsLayerPatterns);
            
            LotLines = InitializeElementDynamically(projectElements, layerPatternLookup, "lot_line");
            RightOfAways = InitializeElementDynamically(projectElements, layerPatternLookup, "right_of_way");
            RoadCL = InitializeElementDynamically(projectElements, layerPatternLookup, "road_center_line");
            Curbs = InitializeElementDynamically(projectElements, layerPatternLookup, "curb");
            EdgeOfPavements = InitializeElementDynamically(projectElements, layerPatternLookup, "edge_of_pavement");
            EdgeOfSwale = InitializeElementDynamically(projectElements, layerPatternLookup, "edge_of_swale");
            Sidewalks = InitializeElementDynamically(projectElements, layerPatternLookup, "sidewalk");
            PropertyLines = InitializeElementDynamically(projectElements, layerPatternLookup, "property_line");
            PondTopOfBanks = InitializeElementDynamically(projectElements, layerPatternLookup, "pond_top_of_bank");
            Basins = InitializeElementDynamically(projectElements, layerPatternLookup, "basin");
            LimitOfGrades = InitializeElementDynamically(projectElements, layerPatternLookup, "limit_of_grade");
            LimitOfExclusions = InitializeElementDynamically(projectElements, layerPatternLookup, "limit_of_exclusion");
            WetlandBufferLines = InitializeElementDynamically(projectElements, layerPatternLookup, "wetland_buffer_line");
            
            // Initialize dynamic layer dictionary for additional layers
            InitializeAllDynamicLayers(projectElements, layerPatternLookup);
        }

        /// <summary>
        /// Create a lookup dictionary mapping registry JSON layer names to their block lot element patterns.
        /// This bridges the gap between LayerManager registry and the original constructor data structure.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> CreateLayerPatternLookup(List<Dictionary<string, List<string>>> blockLotElementsLayerPatterns)
        {
            var layerPatternLookup = new Dictionary<string, Dictionary<string, List<string>>>();
            // The registry order sets the order of the log lines below, while the order of
            // blockLotElementsLayerPatterns decides which group wins when several contain the same
            // name.
            var allRegistryJsonNames = LayerManager.GetAllLayerJsonNames().ToList();
            
            Loggers.GradingFeatureLinesLogger.Debug($"\nBlockLotElements: Creating layer pattern lookup for {allRegistryJsonNames.Count} registered layers and {blockLotElementsLayerPatterns.Count} pattern groups");
            
            // Match registry layers to pattern groups
            foreach (var jsonName in allRegistryJsonNames)
            {
                foreach (var patternGroup in blockLotElementsLayerPatterns)
                {
                    // A group matches when the JSON name is one of its keys. The whole group is
                    // stored, so InitializeElements later receives every pattern type in that
                    // group, not only the matched key. Example: groups [{lot_line, curb}, {curb}]
                    // map both lot_line and curb to the first group.
                    if (patternGroup.ContainsKey(jsonName))
                    {
                        layerPatternLookup[jsonName] = patternGroup;
                        Loggers.GradingFeatureLinesLogger.Debug($"\nBlockLotElements: Mapped layer '{jsonName}' to pattern group with {patternGroup.Count} pattern types");
                        // The break keeps the first matching group, and later groups holding the
                        // same name are ignored.
                        break;
                    }
                }
                
                // Names with no group are only logged and left out of the lookup. They get no
                // entry in AdditionalLayerElements, and a fixed field for such a name receives the
                // default value.
                if (!layerPatternLookup.ContainsKey(jsonName))
                {
                    Loggers.GradingFeatureLinesLogger.Debug($"\nBlockLotElements: WARNING - No pattern found for layer '{jsonName}'");
                }
            }
            
            return layerPatternLookup;
        }

        /// <summary>
        /// Initialize an element dynamically based on its registry JSON name and pattern lookup.
        /// </summary>
        private BlockLotElementsStructure InitializeElementDynamically(
            Dictionary<string, List<GeometryWrapperBase>> projectElements, 
            Dictionary<string, Dictionary<string, List<string>>> layerPatternLookup, 
            string layerJsonName)
        {
            Loggers.GradingFeatureLinesLogger.Debug($"\nBlockLotElements: === Initializing '{layerJsonName}' ===");
            // The null-coalescing here only guards the log text.
            Loggers.GradingFeatureLinesLogger.Debug($"\nBlockLotElements: ProjectElements keys: [{string.Join(", ", projectElements?.Keys ?? Enumerable.Empty<string>())}]");
            Loggers.GradingFeatureLinesLogger.Debug($"\nBlockLotElements: LayerPatternLookup keys: [{string.Join(", ", layerPatternLookup?.Keys ?? Enumerable.Empty<string>())}]");
            
            if (layerPatternLookup.TryGetValue(layerJsonName, out var patterns))
            {
                Loggers.GradingFeatureLinesLogger.Debug($"\nBlockLotElements: Found patterns for '{layerJsonName}': {patterns?.Count ?? 0} pattern groups");
                
                // Log the actual patterns for debugging
                if (patterns != null)
                {
                    foreach (var pattern in patterns)
                    {
                        Loggers.GradingFeatureLinesLogger.Debug($"\nBlockLotElements: Pattern group '{pattern.Key}': [{string.Join(", ", pattern.Value ?? new List<string>())}]");
                    }
                }
                
                Loggers.GradingFeatureLinesLogger.Debug($"\nBlockLotElements: Using JSON layer name for geometry lookup: '{layerJsonName}'");
                // The JSON name itself is passed as the layer name to InitializeElements. The
                // following log reports the IsNull flag and Item1 count of what that call built.
                var result = InitializeElements(projectElements, patterns, layerJsonName);
                Loggers.GradingFeatureLinesLogger.Debug($"\nBlockLotElements: InitializeElements result for '{layerJsonName}': IsNull={result.IsNull}, Count={result.Item1?.Count ?? 0}");
                return result;
            }
            
            // If no patterns exist for this layer, return a default struct
            Loggers.GradingFeatureLinesLogger.Debug($"\nBlockLotElements: No patterns found for '{layerJsonName}' - returning default struct");
            // Returning default instead of throwing lets construction continue when the registry
            // holds a name that the pattern groups lack.
            return default;
        }

        /// <summary>
        /// Initialize elements for the registered layers that have no dedicated field.
        /// This enables automatic processing of new layers without any BlockLotElements modifications.
        /// </summary>
        private void InitializeAllDynamicLayers(
            Dictionary<string, List<GeometryWrapperBase>> projectElements, 
            Dictionary<string, Dictionary<string, List<string>>> layerPatternLookup)
        {
            // A fresh dictionary is created on each call, so no entries carry over from an earlier
            // initialization.
            AdditionalLayerElements = new Dictionary<string, BlockLotElementsStructure?>();
            
            // Hardcoded layers list (used only to avoid double processing)
            var hardcodedLayerNames = new HashSet<string> { 
                "lot_line", "right_of_way", "road_center_line", "curb", "edge_of_pavement", 
                "edge_of_swale", "sidewalk", "property_line", "pond_top_of_bank", "basin",
                "limit_of_grade", "limit_of_exclusion", "wetland_buffer_line"
            };
            
            // Only names present in the lookup are visited, which means registry names that
            // matched a pattern group. The fixed names are skipped so none is initialized twice
            // and none appears both as a field and in this dictionary.
            foreach (var registryJsonName in layerPatternLookup.Keys)
            {
                if (!hardcodedLayerNames.Contains(registryJsonName))
                {
                    var elementData = InitializeElementDynamically(projectElements, layerPatternLookup, registryJsonName);
                    // Lookup keys are unique, so each additional layer is assigned exactly once.
                    AdditionalLayerElements[registryJsonName] = elementData;
                    Loggers.GradingFeatureLinesLogger.Debug($"\nBlockLotElements: Registered additional layer '{registryJsonName}'");
                }
            }
        }

        /// <summary>
        /// SMART DISCOVERY: Get any layer element by its JSON name (registry JSON name).
        /// This enables accessing elements without hardcoded property names.
        /// </summary>
        public BlockLotElementsStructure? GetLayerElement(string layerJsonName)
        {
            // Check hardcoded layers first
            switch (layerJsonName)
            {
                // A fixed name always returns its field, even when that field holds the default
                // value because no pattern group matched.
                case "lot_line": return LotLines;
                case "right_of_way": return RightOfAways;
                case "road_center_line": return RoadCL;
                case "curb": return Curbs;
                case "edge_of_pavement": return EdgeOfPavements;
                case "edge_of_swale": return EdgeOfSwale;
                case "sidewalk": return Sidewalks;
                case "property_line": return PropertyLines;
                case "pond_top_of_bank": return PondTopOfBanks;
                case "basin": return Basins;
                case "limit_of_grade": return LimitOfGrades;
                case "limit_of_exclusion": return LimitOfExclusions;
                case "wetland_buffer_line": return WetlandBufferLines;
                default:
                    // Check dynamic additional layers
                    if (AdditionalLayerElements?.TryGetValue(layerJsonName, out var element) == true)
                        return element;
                    // null comes back for names outside the fixed set that matched no pattern
                    // group, and for any such name before AdditionalLayerElements has been
                    // assigned.
                    return null;
            }
        }

        /// <summary>
        /// SMART DISCOVERY: Get all layer elements with their JSON names for lookup tables.
        /// </summary>
        public Dictionary<string, BlockLotElementsStructure?> GetAllLayerElements()
        {
            // A new dictionary is built on each call, so callers can change it without touching
            // the fields. The thirteen fixed keys are always present, whatever their values.
            var allElements = new Dictionary<string, BlockLotElementsStructure?>
            {
                ["lot_line"] = LotLines,
                ["right_of_way"] = RightOfAways,
                ["road_center_line"] = RoadCL,
                ["curb"] = Curbs,
                ["edge_of_pavement"] = EdgeOfPavements,
                ["edge_of_swale"] = EdgeOfSwale,
                ["sidewalk"] = Sidewalks,
                ["property_line"] = PropertyLines,
                ["pond_top_of_bank"] = PondTopOfBanks,
                ["basin"] = Basins,
                ["limit_of_grade"] = LimitOfGrades,
                ["limit_of_exclusion"] = LimitOfExclusions,
                ["wetland_buffer_line"] = WetlandBufferLines
            };
            
            // Add dynamic additional layers
            if (AdditionalLayerElements != null)
            {
                foreach (var kvp in AdditionalLayerElements)
                {
                    // This assignment cannot replace a fixed entry because
                    // InitializeAllDynamicLayers skips those names, so additional entries only add
                    // keys.
                    allElements[kvp.Key] = kvp.Value;
                }
            }
            
            return allElements;
        }
    }
}
