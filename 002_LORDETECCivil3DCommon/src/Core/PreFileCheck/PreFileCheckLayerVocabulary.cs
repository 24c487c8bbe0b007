/*
 * Pairs each layer's JSON name with its layer key pattern, both taken from LayerManager constants,
 * in one fixed list of thirteen entries. Code that needs to map between a JSON name and a layer
 * pattern can iterate All instead of repeating these pairs.
 */
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck;

/// <summary>
/// Named PreFileCheck pair vocabulary. Single source the subentity (callouts, summary, Open Assets)
/// and pair policy read from.
/// </summary>
internal static class PreFileCheckLayerVocabulary
{
    /// <summary>
    /// The list is built once when the type initializes, and each read returns that same instance
    /// in the order written here. A new layer needs one added tuple that pairs its JsonName
    /// constant with its KeyPattern constant.
    /// </summary>
    public static IReadOnlyList<(string JsonName, string KeyPattern)> All { get; } =
    [
        (LayerManager.LOTLINE_JSON_NAME,                     LayerManager.LOT_LINES_LAYER_PATTERN),
        (LayerManager.RIGHT_OF_WAY_JSON_NAME,                LayerManager.RW_LINES_LAYER_PATTERN),
        (LayerManager.ROAD_CENTER_LINE_JSON_NAME,            LayerManager.ROAD_CENTER_LINE_LAYER_PATTERN),
        (LayerManager.CURB_JSON_NAME,                        LayerManager.CURB_LINES_LAYER_PATTERN),
        (LayerManager.EDGE_OF_PAVEMENT_JSON_NAME,            LayerManager.EOP_LINES_LAYER_PATTERN),
        (LayerManager.EDGE_OF_SWALE_JSON_NAME,               LayerManager.EOS_LINES_LAYER_PATTERN),
        (LayerManager.SIDEWALK_JSON_NAME,                    LayerManager.SIDEWALK_LAYER_PATTERN),
        (LayerManager.PROPERTY_LINE_JSON_NAME,               LayerManager.PROPERTY_LINE_LAYER_PATTERN),
        (LayerManager.POND_TOP_OF_BANK_JSON_NAME,            LayerManager.POND_TOP_OF_BANK_LAYER_PATTERN),
        (LayerManager.BASIN_JSON_NAME,                       LayerManager.BASIN_LAYER_PATTERN),
        (LayerManager.LIMIT_OF_GRADE_JSON_NAME,              LayerManager.LIMIT_OF_GRADE_LAYER_PATTERN),
        (LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME,          LayerManager.LIMIT_OF_EXCLUSION_LAYER_PATTERN),
        (LayerManager.WETLAND_BUFFER_LINE_JSON_NAME,         LayerManager.WETLAND_BUFFER_LINE_LAYER_PATTERN)
    ];
}
