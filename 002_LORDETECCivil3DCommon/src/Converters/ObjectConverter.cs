/*
 * Turns a settings JSON object into either a LayerConfiguration or a bare layer map from key to
 * layer names. Scalar settings are read first, then layer lists from the Curves, Surfaces, Sites,
 * corridor, BoundaryLayerNames and Layers properties, in that order, into one dictionary where
 * later writes replace earlier ones. Every value starts from a default declared before parsing. If
 * parsing throws, the result still holds the defaults plus whatever was read before the failure.
 * The target type passed in picks which of the two results is returned. Writing is left to the
 * serializer's default handling.
 */
using LORDETEC.Civil3D.Common.Frontend;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Converters;

internal class ObjectConverter : JsonConverter
{
    /// <summary>
    /// Both target types go through the same parsing in ReadJson, so a bare dictionary request
    /// still reads and then discards the scalar settings.
    /// </summary>
    public override bool CanConvert(Type objectType) =>
        objectType == typeof(LayerConfiguration) ||
        objectType == typeof(Dictionary<string, List<string>>);

    /// <summary>
    /// Builds one result on every path: the catch below swallows parse errors, so callers never see
    /// an exception from malformed settings, only defaults or partial data.
    /// </summary>
    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        // Shared sink for all layer sources below; plain indexer writes mean the last source to
        // set a key wins.
        var objectLayers = new Dictionary<string, List<string>>();

        // Default values
        bool autoTrimOverhangingLotlines = false;
        double trimTolerance = 1.2;
        string projectId = string.Empty;
        string projectName = string.Empty;
        string submitMode = SubmitModes.Create;
        string contentHash = string.Empty;
        double maxIssueLengthToFlag = 1.5;
        double minIssueLengthToFlag = DocumentManager.MinIssueLengthToFlag;
        double maxOverlapTolerance = 1.0;
        string selectedSurfaceHandleId = string.Empty;
        var propertyLineSurfaceHandleId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        List<string> surfaceNames = [];

        try
        {
            // Throws when the reader is not on a JSON object, which lands in the catch with every
            // setting still at its default.
            var jsonObj = JObject.Load(reader);
            // JObject lookups match property names exactly, so casing matters: most keys here are
            // PascalCase, while autoTrimOverhangingLotlines and trimTolerance are read in
            // camelCase.
            projectId = jsonObj["ProjectId"]?.ToObject<string>() ?? string.Empty;
            projectName = jsonObj["ProjectName"]?.ToObject<string>() ?? string.Empty;
            selectedSurfaceHandleId = jsonObj["SelectedSurfaceHandleId"]?.ToObject<string>() ?? string.Empty;
            submitMode = jsonObj["SubmitMode"]?.ToObject<string>() ?? SubmitModes.Create;
            contentHash = jsonObj["ContentHash"]?.ToObject<string>() ?? string.Empty;
            GradingFeatureLinesLogger.Debug($"\nObjectConverter: ProjectId extracted = '{projectId}'");
            GradingFeatureLinesLogger.Debug($"\nObjectConverter: SelectedSurfaceHandleId extracted = '{selectedSurfaceHandleId}'");
            GradingFeatureLinesLogger.Debug($"\nObjectConverter: ProjectName extracted = '{projectName}'");
            GradingFeatureLinesLogger.Debug($"\nObjectConverter: Raw ProjectId from JSON = '{jsonObj["ProjectId"]}'");
            autoTrimOverhangingLotlines = jsonObj["autoTrimOverhangingLotlines"]?.ToObject<bool>() ?? false;
            trimTolerance = jsonObj["trimTolerance"]?.ToObject<double>() ?? 1.2;
            maxIssueLengthToFlag = jsonObj["MaxIssueLengthToFlag"]?.ToObject<double>() ?? DocumentManager.MaxIssueLengthToFlag;
            // MinIssueLengthToFlag is never read from the JSON; it always comes from
            // DocumentManager.
            minIssueLengthToFlag = DocumentManager.MinIssueLengthToFlag;
            maxOverlapTolerance = jsonObj["MaxOverlapTolerance"]?.ToObject<double>()
                ?? DocumentManager.MaxOverlapTolerance;
            // The camelCase property is used when present; the PascalCase one is only consulted
            // when the camelCase one is absent.
            propertyLineSurfaceHandleId =
                PropertyLineRemediationJsonParser.ParseSurfaceHandleIdMap(jsonObj["propertyLineSurfaceHandleId"]
                    ?? jsonObj["PropertyLineSurfaceHandleId"]);

            var feature_lines = jsonObj["Curves"]?.ToObject<List<Layers>>();
            List<string>? surfaceList = jsonObj["Surfaces"]?.ToObject<List<string>>();
            surfaceNames = surfaceList?.Where(s => !string.IsNullOrWhiteSpace(s)).ToList() ?? [];
            List<string>? site_polylines = jsonObj["Sites"]?.ToObject<List<string>>();
            List<string>? corridorCurbNames = jsonObj["CorridorCurb"]?.ToObject<List<string>>();
            List<string>? corridorEopNames = jsonObj["CorridorEdgeOfPavement"]?.ToObject<List<string>>();
            List<string>? boundaryLayerNames = jsonObj["BoundaryLayerNames"]?.ToObject<List<string>>();


            // Parse layers from Curves array
            if (feature_lines != null)
            {
                GradingFeatureLinesLogger.Debug($"\nObjectConverter: Processing {feature_lines.Count} layer groups from frontend");
                foreach (var layers in feature_lines)
                {
                    // Check for null entries
                    if (layers?.LayerType == null || layers.LayerNames == null)
                    {
                        GradingFeatureLinesLogger.Debug("\nObjectConverter: Skipping null layer item");
                        continue;
                    }

                    // Log both Name and Value to understand which format is being sent
                    string layerTypeName = layers.LayerType.Name ?? "";
                    string layerTypeValue = layers.LayerType.Value ?? "";

                    // Log the format of both Name and Value
                    if (!string.IsNullOrEmpty(layerTypeName))
                    {
                        bool nameIsSnake = layerTypeName.Contains("_");
                        GradingFeatureLinesLogger.Debug($"\nLayerType.Name format - Key: {layerTypeName}, Contains Snake Case: {nameIsSnake}");
                    }
                    if (!string.IsNullOrEmpty(layerTypeValue))
                    {
                        bool valueIsSnake = layerTypeValue.Contains("_");
                        GradingFeatureLinesLogger.Debug($"\nLayerType.Value format - Key: {layerTypeValue}, Contains Snake Case: {valueIsSnake}");
                    }

                    // Use Value if available (snake_case), otherwise fall back to Name
                    string key = !string.IsNullOrEmpty(layerTypeValue) ? layerTypeValue : layerTypeName;
                    // Construction limits and exclusion limits share one key, so a Curves entry of
                    // either kind blocks BoundaryLayerNames further down.
                    if (string.Equals(key, "limit_of_construction", StringComparison.OrdinalIgnoreCase))
                        key = LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME;

                    if (string.IsNullOrEmpty(key))
                    {
                        GradingFeatureLinesLogger.Debug("\nObjectConverter: Skipping layer with empty key");
                        continue;
                    }

                    GradingFeatureLinesLogger.Debug($"\nObjectConverter: Processing layer - Name: '{layerTypeName}', Value: '{layerTypeValue}', Using Key: '{key}', LayerNames: [{string.Join(", ", layers.LayerNames)}]");
                    var layerNamesList = layers.LayerNames
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .ToList();
                    // A later Curves entry resolving to the same key replaces the earlier list
                    // rather than adding to it.
                    objectLayers[key] = layerNamesList;
                    GradingFeatureLinesLogger.Debug($"\nObjectConverter: Set layer '{key}' with {layerNamesList.Count} layer name(s)");
                }
            }

            // Surfaces and Sites are always written, as empty lists when absent, and replace any
            // Curves entry that resolved to the same keys.
            objectLayers[LayerManager.ROAD_COMBO_JSON_NAME] = surfaceList ?? [];
            objectLayers[LayerManager.SITE_JSON_NAME] = site_polylines ?? [];

            // Add corridor layers if they exist
            if (corridorCurbNames != null && corridorCurbNames.Any())
            {
                // Corridor lists are added only when non-empty and keep blank names, unlike the
                // Curves lists.
                objectLayers["corridor_curb"] = corridorCurbNames;
            }

            if (corridorEopNames != null && corridorEopNames.Any())
            {
                objectLayers["corridor_edge_of_pavement"] = corridorEopNames;
            }

            // Merge boundary (limit-of-exclusion) layers only if not already set from Curves
            // Boundary layers should not be combined; keep explicit selection.
            if (boundaryLayerNames != null && boundaryLayerNames.Any())
            {
                string limitExclusionKey = LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME;
                // Only set if not already in objectLayers (from Curves)
                if (!objectLayers.ContainsKey(limitExclusionKey))
                {
                    MergeLayerNames(objectLayers, limitExclusionKey, boundaryLayerNames);
                }
            }

            // A layer map sent as is (the payload the wizard was served) keeps its keys and names.
            foreach (var layer in jsonObj["Layers"]?.ToObject<Dictionary<string, List<string>>>() ?? new Dictionary<string, List<string>>())
                objectLayers[layer.Key] = layer.Value;
        }
        catch (Exception ex)
        {
            // The editor message is skipped when no document or editor is active; the debug log is
            // written either way.
            DocumentManager.ActiveDocument?.Editor?.WriteMessage($"\nCould not parse global settings: {ex.Message}\n");
            GradingFeatureLinesLogger.Debug($"Could not parse global settings: {ex.Message}");
        }

        // Any other requested type, including the dictionary type, gets the layer map alone.
        if (objectType == typeof(LayerConfiguration))
        {
            return new LayerConfiguration
            {
                Layers = objectLayers,
                AutoTrimOverhangingLotlines = autoTrimOverhangingLotlines,
                TrimTolerance = trimTolerance,
                ProjectId = projectId,
                ProjectName = projectName,
                SubmitMode = submitMode,
                ContentHash = contentHash,
                MaxIssueLengthToFlag = maxIssueLengthToFlag,
                MinIssueLengthToFlag = minIssueLengthToFlag,
                MaxOverlapTolerance = maxOverlapTolerance,
                SelectedSurfaceHandleId = selectedSurfaceHandleId,
                PropertyLineSurfaceHandleId = propertyLineSurfaceHandleId,
                SurfaceNames = surfaceNames
            };
        }

        return objectLayers;
    }

    /// <summary>
    /// With CanWrite false the serializer writes these types with its default handling and does not
    /// call WriteJson.
    /// </summary>
    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        serializer.Serialize(writer, value);
    }

    // Helper: set the filtered, non-empty names for the key
    private static void MergeLayerNames(Dictionary<string, List<string>> objectLayers, string key, IEnumerable<string>? names)
    {
        // Replaces, not merges: ["A", " ", null] stores a new list ["A"], and null input stores an
        // empty list.
        var incoming = names?.Where(s => !string.IsNullOrWhiteSpace(s)).ToList() ?? [];
        objectLayers[key] = [.. incoming];
    }
}
