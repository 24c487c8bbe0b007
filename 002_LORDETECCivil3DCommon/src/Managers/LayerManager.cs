/*
 * Centralizes layer naming for the grading tools: layer-name tokens, case-insensitive regex
 * patterns that find those tokens between '-' or '_' separators, names and colors for the layers
 * that hold flagged curves, and the keys used in the JSON layer configuration. Instance methods
 * work inside a caller's transaction to create a layer on demand and move a curve onto it. Static
 * helpers that query the active drawing open their own read-only transaction through
 * TransactionContext to list layers, surfaces, corridor codes and block-reference layers. Other
 * static helpers map drawing objects back to configuration keys through LayerNameMatchesSelection,
 * which tolerates a 'prefix|' in front of a layer name. Block definitions are walked recursively
 * with a per-scan cache and a cycle guard, and IsSystemLayer sets apart reserved keys that
 * registration and object lookup skip.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Processors;


namespace LORDETEC.Civil3D.Common.Managers;

public class LayerManager
{
    /// <summary>
    /// Together with endPattern it frames a token so that it must start the name or follow '-' or
    /// '_', and must end the name or precede '-' or '_'. Static initializers run in textual order,
    /// so these two fields must stay declared above every pattern built from them.
    /// </summary>
    public static readonly string separatorPattern = @"(^|[-_])";
    public static readonly string endPattern = @"([-_]|$)";

    public static readonly string lotLinesLayer = "LL";
    /// <summary>
    /// Yields (?i)(^|[-_])LL([-_]|$): 'C-LL-01', 'lot_ll' and 'LL' match, but 'WALL' does not
    /// because the letter before LL is not a separator. The token is concatenated without escaping,
    /// unlike in GetComposedLayerPattern.
    /// </summary>
    public static readonly string LOT_LINES_LAYER_PATTERN = "(?i)" + separatorPattern + lotLinesLayer + endPattern;

    /// <summary>
    /// The pattern below is built once from this value during static initialization, so reassigning
    /// this field later leaves CURB_LINES_LAYER_PATTERN unchanged. The same holds for every token
    /// and pattern pair in the class.
    /// </summary>
    public static string curbLinesLayer = "curb";
    public static readonly string CURB_LINES_LAYER_PATTERN = "(?i)" + separatorPattern + curbLinesLayer + endPattern;    
    
    public static string eopLinesLayer = "eop";
    public static readonly string EOP_LINES_LAYER_PATTERN = "(?i)" + separatorPattern + eopLinesLayer + endPattern;    
    
    public static string eosLinesLayer = "eos";
    public static readonly string EOS_LINES_LAYER_PATTERN = "(?i)" + separatorPattern + eosLinesLayer + endPattern;

    public static string roadCenterLineLayer = "CL";
    public static readonly string ROAD_CENTER_LINE_LAYER_PATTERN = "(?i)" + separatorPattern + roadCenterLineLayer + endPattern;

    public static string rwLinesLayer = "rw";
    public static readonly string RW_LINES_LAYER_PATTERN = "(?i)" + separatorPattern + rwLinesLayer + endPattern;
    
    public static string roadsComboSurfaceLayer = "road_combo";
    public static readonly string ROADS_COMBO_LAYER_PATTERN = "(?i)" + separatorPattern + roadsComboSurfaceLayer + endPattern;

    public static string siteLayer = string.Empty; // no layer. it's actually a site object; this is for consistency.
    /// <summary>
    /// These colors are applied only when EnsureLayerExists creates the layer; a layer that already
    /// exists under the same name keeps its own color.
    /// </summary>
    public static string InvalidFeatureLineLayerName = "Invalid Grading FL";
    public static Color InvalidFeatureLineLayerColor = Color.FromRgb(255, 192, 203);
    public static string ValidFeatureLineLayerName = "Z_Grading FL";
    public static Color ValidFeatureLineLayerColor = Color.FromRgb(0, 255, 255);
    public static string InvalidSiteLayerName = "Invalid Site";
    public static Color InvalidSiteLineLayerColor = Color.FromRgb(0, 0, 255);
    public static string InvalidExtendLayerName = "Invalid Extender";
    public static Color InvalidExtendLayerColor = Color.FromRgb(0, 0, 255);
    public static string InvalidElevationLayerName = "Invalid Elevation";
    public static Color InvalidElevationLayerColor = Color.FromRgb(128, 0, 128);
    public static string InvalidSplitLayerName = "Invalid Split";
    public static Color InvalidSplitLayerColor = Color.FromRgb(255, 250, 205);
    public static string InvalidAdjacentLayerName = "Invalid Adjacent";
    public static Color InvalidAdjacentLayerColor = Color.FromRgb(255, 0, 0);
    public static string InvalidOverlapLayerName = "Overlapping Curves";
    public static Color OverlappingCurvesLayerColor = Color.FromRgb(255, 165, 0);
    /// <summary>
    /// AddCurveToLayer does not use this weight, because it always creates layers with
    /// LineWeight.ByLineWeightDefault.
    /// </summary>
    public static LineWeight OverlappingCurvesLayerWeight = LineWeight.LineWeight100;

    /// <summary>
    /// Process-wide registry filled by RegisterLayerJsonNames. Keys compare ordinally and
    /// case-sensitively, and each key maps to itself.
    /// </summary>
    public static Dictionary<string, string> LayerJsonNames = new Dictionary<string, string>();

    /// <summary>
    /// Registers a layer name to be used as a JSON key.
    /// This dynamic approach supports any layer defined in Configuration.json
    /// without requiring hardcoded constant definitions.
    /// </summary>
    /// <param name="layersFromFrontend">Dictionary of layers from frontend (key=layer name, value=layer models)</param>
    public static void RegisterLayerJsonNames(Dictionary<string, List<string>> layersFromFrontend)
    {
        // Clear existing registrations
        LayerJsonNames.Clear();
        
        // Register layer names as JSON keys - excluding system layers
        foreach (var kvp in layersFromFrontend)
        {
            // For input {"bury": ["A"], "site": ["B"], "pond": []} only "bury" is registered:
            // "site" is a system key and "pond" has no models. IsSystemLayer is case-sensitive, so
            // a key spelled "Site" would be registered.
            string layerName = kvp.Key;
            
            // Skip empty or system layers
            if (string.IsNullOrEmpty(layerName) || IsSystemLayer(layerName))
                continue;
                
            // Skip layers with no models assigned
            if (kvp.Value == null || !kvp.Value.Any())
                continue;
            
            // Use the layer name itself as both key and value
            // This creates a direct mapping: "bury" -> "bury", "_road_combo" -> "_road_combo"
            LayerJsonNames[layerName] = layerName;
            
            GradingFeatureLinesLogger.Debug($"\nRegistered dynamic layer: {layerName}");
        }
    }
    
    /// <summary>
    /// Gets all registered layer JSON names. This is primarily used for backward compatibility.
    /// </summary>
    /// <returns>Collection of registered layer names</returns>
    public static IEnumerable<string> GetAllLayerJsonNames()
    {
        // Returns the dictionary's live key view, not a snapshot. A later RegisterLayerJsonNames
        // call changes what an enumerator sees, and registering while a caller is still
        // enumerating makes that enumeration throw.
        return LayerJsonNames.Keys;
    }

    // this doesn't have hardcoded defense since it's user input
    public static string ROAD_COMBO_JSON_NAME = "surfaces";
    /// <summary>
    /// Both this key and ROAD_COMBO_JSON_NAME are in the IsSystemLayer set.
    /// GetJsonLayerNamesForObject still lets a TinSurface match the ROAD_COMBO_JSON_NAME key, and
    /// ConvertSurfaceNamesToLayerNames and GetUniqueSelectedLayerNames give that key its own
    /// handling.
    /// </summary>
    public static string SITE_JSON_NAME = "site";
    
    // These fields are deprecated - use LayerJsonNames registry instead
    // Kept for code references that haven't been updated yet
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string CURB_JSON_NAME = "curb";
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string LOTLINE_JSON_NAME = "lot_line";
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string EDGE_OF_PAVEMENT_JSON_NAME = "edge_of_pavement";
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string EDGE_OF_SWALE_JSON_NAME = "edge_of_road_side_swale";
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string RIGHT_OF_WAY_JSON_NAME = "right_of_way";
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string CORRIDOR_CURB_JSON_NAME = "corridor_curb";
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string CORRIDOR_EDGE_OF_PAVEMENT_JSON_NAME = "corridor_edge_of_pavement";
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string ROAD_CENTER_LINE_JSON_NAME = "road_center_line";
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string SIDEWALK_JSON_NAME = "sidewalk";
    
    /// <summary>
    /// Also a member of the system-layer set, so a configuration key with exactly this name is
    /// never registered or matched as an ordinary layer.
    /// </summary>
    public static string BLOCK_REFERENCE_NAME = "BlockReference"; // from JSON
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string PROPERTY_LINE_JSON_NAME = "property_line"; // from JSON
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string POND_TOP_OF_BANK_JSON_NAME = "pond_top_of_bank"; // from JSON
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string BASIN_JSON_NAME = "basin"; // from JSON
    
    public static string LIMIT_OF_GRADE_JSON_NAME = "limit_of_grade"; // from JSON
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string LIMIT_OF_EXCLUSION_JSON_NAME = "limit_of_exclusion"; // from JSON
    
    [Obsolete("Use LayerJsonNames registry for dynamic layer support")]
    public static string WETLAND_BUFFER_LINE_JSON_NAME = "wetland_buffer_line"; // from JSON
    
    // these could be subject to change
    public static string corridorCurbLinesLayer = "Back_Curb";
    public static string corridorEopLinesLayer = "ETW";
    public static string sidewalkLayer = "sidewalk";
    
    public static readonly string SIDEWALK_LAYER_PATTERN = "(?i)" + separatorPattern + sidewalkLayer + endPattern;
    
    public static string propertyLineLayer = "property_line";
    
    /// <summary>
    /// The token itself contains '_', so the pattern (?i)(^|[-_])property_line([-_]|$) matches
    /// 'X-Property_Line' and 'property_line_2', but not 'myproperty_line'.
    /// </summary>
    public static readonly string PROPERTY_LINE_LAYER_PATTERN = "(?i)" + separatorPattern + propertyLineLayer + endPattern;
    
    public static string pondTopOfBankLayer = "pond_top_of_bank";
    public static readonly string POND_TOP_OF_BANK_LAYER_PATTERN = "(?i)" + separatorPattern + pondTopOfBankLayer + endPattern;
    
    public static string basinLayer = "basin";
    public static readonly string BASIN_LAYER_PATTERN = "(?i)" + separatorPattern + basinLayer + endPattern;
    
    public static string limitOfGradeLayer = "limit_of_grade";
    public static readonly string LIMIT_OF_GRADE_LAYER_PATTERN = "(?i)" + separatorPattern + limitOfGradeLayer + endPattern;
    
    public static string limitOfExclusionLayer = "limit_of_exclusion";
    public static readonly string LIMIT_OF_EXCLUSION_LAYER_PATTERN = "(?i)" + separatorPattern + limitOfExclusionLayer + endPattern;
    
    public static string wetlandBufferLineLayer = "wetland_buffer_line";
    public static readonly string WETLAND_BUFFER_LINE_LAYER_PATTERN = "(?i)" + separatorPattern + wetlandBufferLineLayer + endPattern;
    
    /// <summary>
    /// The layer name is placed into the pattern through Regex.Escape. Any regex metacharacters in
    /// it therefore match as literal text, not as pattern syntax.
    /// </summary>
    public static string GetComposedLayerPattern(string layerName) => "(?i)" + separatorPattern + Regex.Escape(layerName) + endPattern;

    public static string GRADED_FEATURELINES_STYLE_NAME = "Z_GFL";

    /// <summary>
    /// The instance methods read the layer table from this database, so the transaction passed to
    /// them must belong to it.
    /// </summary>
    private readonly Database _database;
    private readonly Editor _editor;
    // Cache for expensive system layer checks to improve performance
    private static HashSet<string>? _systemLayers = null;

    public LayerManager(Database database, Editor editor)
    {
        _database = database;
        _editor = editor;
    }

    /// <summary>
    /// Opens the layer table for read and upgrades it only when the name is missing, so an existing
    /// layer never causes the table to be opened for write. An existing layer is left untouched
    /// even if its color or line weight differ. The new record is added to the table before
    /// AddNewlyCreatedDBObject hands it to the transaction, which then commits or discards it.
    /// </summary>
    public void EnsureLayerExists(Transaction transaction, string layerName, Color color, LineWeight lineWeight)
    {
        using LayerTable layerTable = (LayerTable)transaction.GetObject(_database.LayerTableId, OpenMode.ForRead);
        if (!layerTable.Has(layerName))
        {
            layerTable.UpgradeOpen();
            var newLayer = new LayerTableRecord
            {
                Name = layerName,
                Color = color,
                LineWeight = lineWeight
            };
            layerTable.Add(newLayer);
            transaction.AddNewlyCreatedDBObject(newLayer, true);
        }
    }

    /// <summary>
    /// Opens the object for write before anything else, and a non-Curve id returns before any layer
    /// is created. The color only matters if the layer has to be created. The layer comparison is
    /// ordinal, so a name that differs only in letter case still triggers reassignment.
    /// </summary>
    public void AddCurveToLayer(Transaction transaction, ObjectId curveId, string layerName, Color color)
    {
        if (transaction == null)
            throw new ArgumentNullException(nameof(transaction));
        var curve = transaction.GetObject(curveId, OpenMode.ForWrite) as Curve;
        if (curve == null)
            return;
        EnsureLayerExists(transaction, layerName, color, LineWeight.ByLineWeightDefault);
        if (curve.Layer != layerName)
        {
            curve.Layer = layerName;
        }
        else
        {
            GradingFeatureLinesLogger.Debug("\nThe curve is already on the specified layer.\n");
        }
    }


    /// <summary>
    /// The read-only transaction is started before CurveProcessor runs and is disposed only when
    /// the method returns, so the collection is fully built while it is open.
    /// </summary>
    public static ObservableCollection<string> GetAllLayerNames()
    {
        using var transaction = TransactionContext.StartReadOnlyTransaction(DocumentManager.ActiveDocument, "GetAllLayerNames");
        return new ObservableCollection<string>(CurveProcessor.GetActiveLayersNames());
    }

    public static ObservableCollection<string> GetCorridorFeatureLineCodeNames()
    {
        using var transaction = TransactionContext.StartReadOnlyTransaction(DocumentManager.ActiveDocument, "GetCorridorFeatureLineCodeNames");
        return new ObservableCollection<string>(CorridorProcessor.GetAllUniqueFeatureLineCodeNames());
    }

    public static ObservableCollection<string> GetSurfaceNames()
    {
        using var transaction = TransactionContext.StartReadOnlyTransaction(DocumentManager.ActiveDocument, "GetSurfaceNames");
        // Projects each surface layer model to its Value, the same field
        // GetUniqueSelectedLayerNames reads for keys other than ROAD_COMBO_JSON_NAME.
        return new ObservableCollection<string>(SurfaceProcessor.GetAllSurfacesLayerNames().Select(lm => lm.Value));
    }

    /// <summary>
    /// Checks if a selected layer name from the dropdown matches a CAD layer name from the drawing.
    /// Handles cases where the dropdown value might be: full name (HIERARCHICAL|_adjacent),
    /// just leaf name (_adjacent), or have different separator formats.
    /// </summary>
    public static bool LayerNameMatchesSelection(string selectedLayerValue, string cadLayerName)
    {
        // Comparison is case-insensitive and only the last '|' segment is considered. Selected
        // '_adjacent' against CAD 'SITE|_adjacent' matches through the leaf check. 'A|x' against
        // 'B|x' fails all three checks, because neither leaf equals the other full name.
        if (string.IsNullOrWhiteSpace(selectedLayerValue) || string.IsNullOrWhiteSpace(cadLayerName))
            return false;

        // Exact match
        if (string.Equals(selectedLayerValue, cadLayerName, StringComparison.OrdinalIgnoreCase))
            return true;

        // Selected value is just the leaf name, CAD has full hierarchical path
        int lastPipeIndex = cadLayerName.LastIndexOf('|');
        // A trailing pipe, as in 'SITE|', leaves no leaf, so this check is skipped.
        if (lastPipeIndex >= 0 && lastPipeIndex < cadLayerName.Length - 1)
        {
            var leafName = cadLayerName.Substring(lastPipeIndex + 1);
            if (string.Equals(selectedLayerValue, leafName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Selected value is full path, CAD is just leaf name
        lastPipeIndex = selectedLayerValue.LastIndexOf('|');
        if (lastPipeIndex >= 0 && lastPipeIndex < selectedLayerValue.Length - 1)
        {
            var selectedLeafName = selectedLayerValue.Substring(lastPipeIndex + 1);
            if (string.Equals(selectedLeafName, cadLayerName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the first key, in the dictionary's enumeration order, among those
    /// GetJsonLayerNamesForObject finds, or an empty string when none match.
    /// </summary>
    public static string GetJsonFileNameByObjectType<T>(Dictionary<string, List<LayerModel>> layerNames, T tempObj)
    {
        List<string> keys = GetJsonLayerNamesForObject(layerNames, tempObj);
        return keys.Count > 0 ? keys[0] : string.Empty;
    }

    /// <summary>
    /// Returns every JSON layer-config key under which the specified object may receive a surface layer.
    /// TinSurface (e.g. "Bury") can match both JSON "surfaces" and user-defined target layers.
    /// </summary>
    public static List<string> GetJsonLayerNamesForObject<T>(Dictionary<string, List<LayerModel>> layerNames, T tempObj)
    {
        var result = new List<string>();
        if (tempObj == null || layerNames == null)
            return result;

        // Determine the name to match against based on object type
        string? nameToMatch = null;
        
        // The first matching type test wins. A surface is matched by its name, a corridor feature
        // line by its code name, and the remaining types by their layer. Any other type leaves the
        // name null and yields an empty list.
        if (tempObj is TinSurface surface)
        {
            nameToMatch = surface.Name;
        }
        else if (tempObj is CorridorFeatureLine featureLine)
        {
            nameToMatch = featureLine.CodeName;
        }
        else if (tempObj is Corridor corridor)
        {
            nameToMatch = corridor.Layer;
        }
        else if (tempObj is Curve curve)
        {
            nameToMatch = curve.Layer;
        }
        else if (tempObj is Alignment alignment)
        {
            nameToMatch = alignment.Layer;
        }
        else if (tempObj is FeatureLine featureLine2)
        {
            nameToMatch = featureLine2.Layer;
        }

        if (string.IsNullOrEmpty(nameToMatch))
            return result;

        bool isSurfaceFromDataShortcuts = tempObj is TinSurface;

        // Iterate through all layer configurations to find matching layer names (independent of case)
        foreach (var layerSet in layerNames)
        {
            // System keys are skipped, with one exception: a TinSurface may still match the
            // ROAD_COMBO_JSON_NAME key. A surface 'Bury' listed under both 'surfaces' and 'bury'
            // yields both keys. A curve on a layer listed only under 'surfaces' yields nothing.
            if (IsSystemLayer(layerSet.Key) && !(isSurfaceFromDataShortcuts && string.Equals(layerSet.Key, ROAD_COMBO_JSON_NAME, StringComparison.OrdinalIgnoreCase)))
                continue;

            if (layerSet.Value == null)
                continue;

            if (layerSet.Value.Any(ln => LayerNameMatchesSelection(ln.Value, nameToMatch)))
                result.Add(layerSet.Key);
        }

        return result;
    }

    /// <summary>
    /// Calls GetAllLayerNames and GetSurfaceNames, each in its own read-only transaction, then
    /// keeps the drawing layers absent from the surface names. Contains on the collection is
    /// ordinal and case-sensitive.
    /// </summary>
    public static ObservableCollection<string> FilterNoSurfaceLayerNames()
    {
        var allLayerNames = GetAllLayerNames();
        var filteredLayerNames = new ObservableCollection<string>();
        var surfaceNames = GetSurfaceNames();

        foreach (var layerName in allLayerNames)
        {
            if (!surfaceNames.Contains(layerName))
                filteredLayerNames.Add(layerName);
        }

        return filteredLayerNames;
    }

    /// <summary>
    /// Collects layer names from entities inside a block's BlockTableRecord.
    /// Handles nested BlockReferences by recursively reading the inner block definition.
    /// </summary>
    private static HashSet<string> GetOrCollectBlockDefinitionLayerNames(
        Transaction transaction,
        ObjectId blockTableRecordId,
        Dictionary<ObjectId, HashSet<string>>? definitionLayerCache,
        HashSet<ObjectId> visiting)
    {
        // Sets compare case-insensitively. Callers pass a fresh visiting set for each top-level
        // reference but share one cache across a scan, so a definition already collected is served
        // from the cache instead of being walked again.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (blockTableRecordId.IsNull || blockTableRecordId.IsErased || !blockTableRecordId.IsValid)
            return result;

        // A cached set is returned by reference and is the cache's own entry, so callers may read
        // it but must not add to it.
        if (definitionLayerCache != null && definitionLayerCache.TryGetValue(blockTableRecordId, out var cachedLayers))
            return cachedLayers;

        // Track current recursion path for cycle detection
        if (!visiting.Add(blockTableRecordId))
            return result; // Return empty set to break cycle

        // Kept apart from result, so the empty set returned for null, erased or cyclic ids is
        // never the one stored in the cache.
        var localLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (transaction.GetObject(blockTableRecordId, OpenMode.ForRead) is BlockTableRecord blockTableRecord)
        {
            foreach (ObjectId entityId in blockTableRecord)
            {
                try
                {
                    var dbEntity = transaction.GetObject(entityId, OpenMode.ForRead);

                    // Handle nested BlockReferences recursively
                    if (dbEntity is BlockReference innerBlockRef)
                    {
                        // A nested reference contributes its definition's layers plus the layer
                        // the reference itself sits on. The continue below keeps it out of the
                        // generic entity branch.
                        var innerLayers = GetOrCollectBlockDefinitionLayerNames(
                            transaction,
                            innerBlockRef.BlockTableRecord,
                            definitionLayerCache,
                            visiting);

                        foreach (var innerLayerName in innerLayers)
                            localLayers.Add(innerLayerName);

                        if (!string.IsNullOrEmpty(innerBlockRef.Layer))
                            localLayers.Add(innerBlockRef.Layer);

                        continue;
                    }

                    // Non-entity objects inside the record are skipped.
                    if (dbEntity is not Autodesk.AutoCAD.DatabaseServices.Entity entity)
                        continue;

                    if (!string.IsNullOrEmpty(entity.Layer))
                        localLayers.Add(entity.Layer);
                }
                catch (System.Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException and not ThreadAbortException)
                {
                    // A failure reading one entity is logged and the walk moves on. The resulting
                    // set may be partial, and it is still cached like any other.
                    GradingFeatureLinesLogger.Instance.LogMessage(
                        $"Skipped entity in nested BlockTableRecord: {ex.Message}",
                        LogLevel.Warning);
                    // Continue processing other entities
                }
            }
        }

        // Removing the id after the walk lets other branches reach the same definition, and they
        // find it in the cache. With A containing B and B containing A, the inner visit to A
        // returns empty, so B is cached without A's layers.
        visiting.Remove(blockTableRecordId);
        definitionLayerCache?.Add(blockTableRecordId, localLayers);

        return localLayers;
    }

    /// <summary>
    /// Creates selection filters for block reference layers based on selected layers
    /// </summary>
    public static List<SelectionFilter> CreateBlockLotLayerSelectionFilters(Dictionary<string, List<LayerModel>> selectedLayersAfterSurfaceConversion)
    {
        // Builds one filter per name from GetUniqueSelectedLayerNames, so names that differ only
        // in letter case produce a single filter.
        return GetUniqueSelectedLayerNames(selectedLayersAfterSurfaceConversion)
            .Select(layerName => new SelectionFilter(SelectionFilterTypedValues.LayerTypedValues(layerName))).ToList();
    }

    /// <summary>
    /// Maps each block reference's own layer to the union of layers found inside its definition,
    /// nested definitions included. Two references on 'LOTS' whose blocks hold entities on '0' and
    /// 'C-LL' give {'LOTS': ['0', 'C-LL']}, with each name listed once in first-seen order.
    /// </summary>
    public static Dictionary<string, ObservableCollection<string>> GetBlockReferenceLayers()
    {
        var blockReferenceLayers = new Dictionary<string, ObservableCollection<string>>();
        // The xref list is gathered in its own transaction before this method starts one.
        var xrefObjectIds = GetAllExternalReferenceObjectIds();
        var xrefIdSet = xrefObjectIds != null
            ? new HashSet<ObjectId>(xrefObjectIds)
            : new HashSet<ObjectId>();

        using var transaction = TransactionContext.StartReadOnlyTransaction(DocumentManager.ActiveDocument, "GetBlockReferenceLayers");
        // Objects are opened through the document's top transaction rather than through the object
        // returned by TransactionContext.
        var effectiveTransaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
        var database = DocumentManager.DocumentDatabase;
        if (effectiveTransaction!.GetObject(database.BlockTableId, OpenMode.ForRead) is not BlockTable blockTable)
            return blockReferenceLayers;

        var modelSpaceId = blockTable[BlockTableRecord.ModelSpace];
        var modelSpace = effectiveTransaction.GetObject(modelSpaceId, OpenMode.ForRead) as BlockTableRecord;
        var bRefClassType = RXObject.GetClass(typeof(BlockReference));

        if (modelSpace == null)
            return blockReferenceLayers;

        // Shared by every reference in this scan, so a definition already collected is served from
        // the cache.
        var definitionLayerCache = new Dictionary<ObjectId, HashSet<string>>();

        void ProcessBlockRef(ObjectId blockRefId)
        {
            try
            {
                if (effectiveTransaction.GetObject(blockRefId, OpenMode.ForRead)
                        is not BlockReference blockReference)
                    return;

                // "layer of inserted objects" must be the BlockReference's own drawing layer (not the inner definition layers, which can all be "0").
                var insertLayer = blockReference.Layer;

                if (effectiveTransaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead)
                        is not BlockTableRecord blockTableRecord)
                    return;

                // The entry for the insert layer is created before collecting, so a reference
                // whose definition yields no layers still appears, with an empty list.
                if (!blockReferenceLayers.ContainsKey(insertLayer))
                    blockReferenceLayers[insertLayer] = new ObservableCollection<string>();

                var innerDefinitionLayers = GetOrCollectBlockDefinitionLayerNames(
                    effectiveTransaction,
                    blockTableRecord.ObjectId,
                    definitionLayerCache,
                    new HashSet<ObjectId>()
                );

                var names = blockReferenceLayers[insertLayer];
                foreach (var layerName in innerDefinitionLayers)
                {
                    if (!names.Contains(layerName))
                        names.Add(layerName);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // Some Civil3D / external-reference block references can fail to open in this drawing; skip them.
            }
            catch (System.Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException and not ThreadAbortException)
            {
                GradingFeatureLinesLogger.Instance.LogMessage($"Skipped BlockReference (System.Exception): {ex.Message}", LogLevel.Warning);
                // Continue to next block reference.
            }
        }

        // External reference instances are processed first, then the remaining model-space
        // references. The second loop skips xref ids, so no reference is processed twice; the
        // split only decides which names are added first.
        foreach (var xrefId in xrefIdSet.Where(xrefId => xrefId.IsValid && !xrefId.IsNull && !xrefId.IsErased &&
                                                         !xrefId.IsEffectivelyErased))
        {
            ProcessBlockRef(xrefId);
        }

        foreach (var itemId in modelSpace)
        {
            if (itemId.IsNull || itemId.IsErased || itemId.IsEffectivelyErased || !itemId.IsValid)
                continue;

            // Compares the RXClass from the id without opening the object. A class derived from
            // BlockReference has its own RXClass and is skipped here.
            if (itemId.ObjectClass != bRefClassType)
                continue;

            if (xrefIdSet.Contains(itemId))
                continue;

            ProcessBlockRef(itemId);
        }

        return blockReferenceLayers;
    }

    /// <summary>
    /// Converts surface names to layer names for the Roads layer by looking up surfaces and returning their layer names
    /// </summary>
    public static Dictionary<string, List<LayerModel>> ConvertSurfaceNamesToLayerNames(
        Dictionary<string, List<LayerModel>> selectedLayers)
    {
        // Null input returns null rather than an empty dictionary.
        if (selectedLayers == null)
            return null;

        // Shallow copy: every key's list stays the caller's own list instance unless it is
        // replaced below.
        var convertedDictionary = new Dictionary<string, List<LayerModel>>(selectedLayers);
        var logger = GradingFeatureLinesLogger.Instance;
        
        using var transaction = TransactionContext.StartReadOnlyTransaction(DocumentManager.ActiveDocument, "ConvertSurfaceNamesToLayerNames");
        
        foreach (var kvp in selectedLayers)
        {
            // This key comparison is ordinal and case-sensitive, unlike the one in
            // GetJsonLayerNamesForObject.
            if (kvp.Key == ROAD_COMBO_JSON_NAME)
            {
                // Convert surface names to layer names for Roads layer
                try
                {
                    var allSurfacesLayerNames = SurfaceProcessor.GetAllSurfacesLayerNames();
                    // When the drawing has no surfaces, the method returns the caller's dictionary
                    // itself, not the copy.
                    if (!allSurfacesLayerNames.Any())
                        return selectedLayers;

                    // Values are gathered from every key, not just this one, and compared
                    // case-insensitively. If 'surfaces' holds 'Bury' and another key holds 'bury',
                    // a surface layer model whose Value is 'BURY' is kept.
                    var selectedLayerValues = selectedLayers
                        .SelectMany(kv => kv.Value)
                        .Where(layer => !string.IsNullOrEmpty(layer.Value))
                        .Select(layer => layer.Value)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    var convertedLayers = allSurfacesLayerNames
                        .Where(layerModel => 
                            layerModel.Value != null && 
                            selectedLayerValues.Contains(layerModel.Value))
                        .ToList();

                    // Replaces this key's list with the matching surface layer models, so entries
                    // whose Value names no surface are dropped.
                    convertedDictionary[kvp.Key] = convertedLayers;

                    logger.LogOperation("LayerManager.ConvertSurfaceNamesToLayerNames.Converted", "Converted surface names to layer names",
                        new Dictionary<string, object> {
                            { "OriginalCount", kvp.Value.Count },
                            { "ConvertedCount", convertedLayers.Count },
                            { "FilteredFromCount", allSurfacesLayerNames.Count }
                        });
                }
                catch (System.Exception ex)
                {
                    logger.LogError("LayerManager.ConvertSurfaceNamesToLayerNames.Error", "Failed to convert surface names to layer names", ex);
                    // If conversion fails, keep the original surface names
                    // This prevents the grading process from failing completely
                    convertedDictionary[kvp.Key] = kvp.Value;
                }
            }
            else
            {
                // For other layers, keep the original layer names unchanged
                convertedDictionary[kvp.Key] = kvp.Value;
            }
        }

        return convertedDictionary;
    }

    /// <summary>
    /// Gets a unique set of selected layer names prioritizing the layer names from Roads layer and excluding surface type layers
    /// </summary>
    public static HashSet<string> GetUniqueSelectedLayerNames(Dictionary<string, List<LayerModel>> selectedLayers)
    {
        // The set is case-insensitive, so the first spelling added wins. A road Name 'C-ROAD'
        // added first keeps that spelling when another key later adds 'c-road'.
        var uniqueLayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (selectedLayers == null)
            return uniqueLayerNames;

        // Prioritize actual drawing layer names from the Roads layer
        if (selectedLayers.TryGetValue(ROAD_COMBO_JSON_NAME, out var roadLayers))
        {
            // Road-combo entries contribute their Name, while every other key contributes its
            // Value. After ConvertSurfaceNamesToLayerNames, this key holds models returned by
            // SurfaceProcessor.GetAllSurfacesLayerNames.
            foreach (var layerModel in roadLayers.Where(sl => !string.IsNullOrEmpty(sl.Name)))
            {
                uniqueLayerNames.Add(layerModel.Name);
            }
        }

        // Add layer names from other layers that are not surface type layers
        foreach (var kvp in selectedLayers.Where(kvp => kvp.Key != ROAD_COMBO_JSON_NAME))
        {
            foreach (var layer in kvp.Value.Where(l => !string.IsNullOrEmpty(l.Value)))
            {
                uniqueLayerNames.Add(layer.Value);
            }
        }

        return uniqueLayerNames;
    }

    /// <summary>
    /// Collects all BlockReference entities of the model space whose block definitions contain any of the target layers
    /// </summary>
    public static List<ObjectId> GetBlockReferenceObjectIdsMatchingInnerLayers(IEnumerable<string> targetLayerNames)
    {
        // Blank names are dropped and the rest compare case-insensitively. An empty target set
        // returns before any transaction is opened, including the one for the xref scan.
        var target = new HashSet<string>(
            (targetLayerNames ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s)),
            StringComparer.OrdinalIgnoreCase);

        if (target.Count == 0)
            return new List<ObjectId>();

        var result = new List<ObjectId>();
        var seen = new HashSet<ObjectId>();

        var xrefObjectIds = GetAllExternalReferenceObjectIds();
        var xrefIdSet = xrefObjectIds != null
            ? new HashSet<ObjectId>(xrefObjectIds)
            : new HashSet<ObjectId>();

        using var transaction = TransactionContext.StartReadOnlyTransaction(DocumentManager.ActiveDocument, "GetBlockReferenceObjectIdsMatchingInnerLayers");
        var effectiveTransaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
        var database = DocumentManager.DocumentDatabase;

        if (effectiveTransaction is null || database is null)
            return result;

        if (effectiveTransaction.GetObject(database.BlockTableId, OpenMode.ForRead) is not BlockTable blockTable)
            return result;

        if (effectiveTransaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead)
                is not BlockTableRecord modelSpace)
            return result;

        var bRefClassType = RXObject.GetClass(typeof(BlockReference));
        var definitionLayerCache = new Dictionary<ObjectId, HashSet<string>>();

        void TryAddIfMatches(ObjectId blockRefId)
        {
            try
            {
                if (effectiveTransaction.GetObject(blockRefId, OpenMode.ForRead) is not BlockReference blockReference)
                    return;

                if (effectiveTransaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead)
                        is not BlockTableRecord blockTableRecord)
                    return;

                var definitionLayers = GetOrCollectBlockDefinitionLayerNames(
                    effectiveTransaction,
                    blockTableRecord.ObjectId,
                    definitionLayerCache,
                    new HashSet<ObjectId>());

                // Only layers inside the definition are tested, not the layer the top-level
                // reference sits on. LayerNameMatchesSelection lets a target leaf such as
                // '_adjacent' match a definition layer 'SITE|_adjacent'.
                bool matches = definitionLayers.Any(l => l != null &&
                    target.Any(t => LayerNameMatchesSelection(t, l)));
                if (!matches)
                    return;

                // The seen set keeps the result free of duplicate ids.
                if (seen.Add(blockRefId))
                    result.Add(blockRefId);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogMessage(
                    $"GetBlockReferenceObjectIdsMatchingInnerLayers: AutoCAD exception ignored: {ex.Message}",
                    LogLevel.Warning);
                // Xrefs can throw (eDwgNotLoaded, etc.); skip this reference.
            }
            catch (System.Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException and not ThreadAbortException)
            {
                GradingFeatureLinesLogger.Instance.LogMessage(
                    $"GetBlockReferenceObjectIdsMatchingInnerLayers: skipped {ex.Message}",
                    LogLevel.Warning);
                // Continue to next block reference.
            }
        }

        // As in GetBlockReferenceLayers, xref instances are processed first, so any matching xref
        // ids lead the result list.
        foreach (var xrefId in xrefIdSet.Where(id => id.IsValid && !id.IsNull && !id.IsErased && !id.IsEffectivelyErased))
        {
            TryAddIfMatches(xrefId);
        }

        foreach (var blockRefId in modelSpace)
        {
            if (blockRefId.IsNull || blockRefId.IsErased || blockRefId.IsEffectivelyErased || !blockRefId.IsValid)
                continue;

            if (blockRefId.ObjectClass != bRefClassType)
                continue;

            if (xrefIdSet.Contains(blockRefId))
                continue;

            TryAddIfMatches(blockRefId);
        }

        return result;
    }

    /// <summary>
    /// Builds an anchored pattern from the escaped curve layer, so the test amounts to exact,
    /// case-sensitive equality with each model's Value: 'C.LL' matches only 'C.LL', not 'CxLL' or
    /// 'c.ll'. Returns the first key in enumeration order that has a match, otherwise an empty
    /// string.
    /// </summary>
    public static string GetCurveJSONLayerName(Dictionary<string, List<LayerModel>> layerNames, Curve curve)
    {
        string layerName = string.Empty;
        foreach (var item in layerNames)
        {
            string pattern = @"^" + Regex.Escape(curve.Layer) + "$";
            if (item.Value.Find(ln => Regex.IsMatch(ln.Value, pattern)) != null)
            {
                layerName = item.Key;
                return layerName;
            }
        }

        return layerName;
    }

    /// <summary>
    /// Returns the ids of model-space BlockReferences whose definition record reports
    /// IsFromExternalReference. References that fail to open are skipped, and AutoCAD exceptions
    /// are skipped without logging.
    /// </summary>
    public static List<ObjectId> GetAllExternalReferenceObjectIds()
    {
        var result = new List<ObjectId>();

        using var transaction =
            TransactionContext.StartReadOnlyTransaction(DocumentManager.ActiveDocument,
                "GetAllExternalReferenceObjectIds");
        var effectiveTransaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
        var database = DocumentManager.DocumentDatabase;

        if (effectiveTransaction is null || database is null)
            return result;

        if (effectiveTransaction.GetObject(database.BlockTableId, OpenMode.ForRead) is not BlockTable blockTable)
            return result;

        if (effectiveTransaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead)
                is not BlockTableRecord modelSpace)
            return result;

        var bRefClassType = RXObject.GetClass(typeof(BlockReference));

        foreach (var blockRefId in modelSpace)
        {
            if (blockRefId.IsNull || blockRefId.IsErased || blockRefId.IsEffectivelyErased || !blockRefId.IsValid)
                continue;

            if (blockRefId.ObjectClass != bRefClassType)
                continue;

            try
            {
                if (effectiveTransaction.GetObject(blockRefId, OpenMode.ForRead) is not BlockReference blockReference)
                    continue;

                if (effectiveTransaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead)
                        is not BlockTableRecord blockTableRecord)
                    continue;

                if (blockTableRecord.IsFromExternalReference)
                {
                    result.Add(blockRefId);
                    continue;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
            }
            catch (System.Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException and not ThreadAbortException)
            {
                // Do not use LogExceptionRunningMethod here: it can display a TaskDialog
                // and would re-enter Editor.SelectAll when the caller is configuring a filter.
                GradingFeatureLinesLogger.Instance.LogMessage(
                    $"Unexpected Exception on BlockReference ObjectId {blockRefId}: {ex.Message}",
                    LogLevel.Warning);
            }
        }

        return result;
    }

    public static bool IsSystemLayer(string layerName)
    {
        // Cache system layer check since this is called frequently in loops
        // Create hash set on first use for O(1) lookups instead of O(n) string comparisons
        _systemLayers ??= new HashSet<string>
        {
            InvalidFeatureLineLayerName,
            InvalidExtendLayerName,
            InvalidSplitLayerName,
            InvalidAdjacentLayerName,
            InvalidOverlapLayerName,
            SITE_JSON_NAME,
            ROAD_COMBO_JSON_NAME,
            BLOCK_REFERENCE_NAME
        };
        // The set is built on the first call from the field values at that moment, so reassigning
        // any of those public static names afterwards does not change the result. Lookups use the
        // default ordinal, case-sensitive comparer, so 'site' is a system layer but 'Site' is not.
        return _systemLayers.Contains(layerName);
    }
}
