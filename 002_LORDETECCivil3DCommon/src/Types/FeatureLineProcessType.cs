using System.Text.Json;
using System.Text.Json.Serialization;

namespace LORDETEC.Civil3D.Common.Types;


/// <summary>
/// Enum to decide which feature line operation to perform.
/// </summary>
public enum FeatureLineProcessType
{

    /// <summary>
    /// Members carry no explicit values, so their integer values follow declaration order;
    /// inserting a member shifts every later one.
    /// </summary>
    GetAllFeatureLines,

    CreateFeatureLine,
    
    AddPiPoints,

    GetFeatureLinesFromSite,

    DeleteFeatureLines,
}
