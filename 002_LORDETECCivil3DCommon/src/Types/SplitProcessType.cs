namespace LORDETEC.Civil3D.Common.Types;

/// <summary>
/// Enum for sequential sub-edge computation operation.
/// </summary>
public enum SplitProcessType
{
    /// <summary>
    /// CollectSplitData must run before ConstructSubEdges, which builds from the collected data.
    /// </summary>
    CollectSplitData,

    ConstructSubEdges

}
