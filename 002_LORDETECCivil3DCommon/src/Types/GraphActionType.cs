using System.Text.Json;
using System.Text.Json.Serialization;

namespace LORDETEC.Civil3D.Common.Types;


/// <summary>
/// Enum to decide which graph operation to perform.
/// </summary>
public enum GraphActionType
{
    /// <summary>
    /// Values follow declaration order, so reordering changes the numbers behind stored or compared
    /// values.
    /// </summary>
    JoinGraphContinuousLines,

    ComputeNodeAdjacency,

    FilterNoneNakedNodes,

    FilterNakedNodes,
}
