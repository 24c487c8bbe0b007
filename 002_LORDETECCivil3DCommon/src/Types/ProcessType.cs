namespace LORDETEC.Civil3D.Common.Types;

public enum ProcessType
{
    /// <summary>
    /// All is zero, so a default value selects every process.
    /// </summary>
    All,
    /// <summary>
    /// Only 2D polylines in lineworks.
    /// </summary>
    LineWork2D,

    /// <summary>
    /// All polyline types in lineworks.
    /// </summary>
    LineWork3D,

    /// <summary>
    /// FeatureLines or any other objects created by merging several polylines and arcs.
    /// </summary>
    FeatureLines,

    /// <summary>
    /// Processes extension operation on a set of nodes.
    /// </summary>
    Extensions,

    /// <summary>
    /// Processes split operation on a set of nodes.
    /// </summary>
    Splits,


    /// <summary>
    /// Based on user decision the naked nodes are filtered out.
    /// </summary>
    Nodes,

    /// <summary>
    /// Processes remove operation, all geometries of specified types.
    /// </summary>
    Remove,

    /// <summary>
    /// Processes layering and coding operation.
    /// </summary>
    AddAttributes,
    
    /// <summary>
    /// Processes elevation assingment on all FeatureLines.
    /// </summary>
    Elevations,

    /// <summary>
    /// Processes overlap fix operation on a set of nodes.
    /// </summary>
    Overlaps,

    /// <summary>
    /// Processes overlap fix operation specially on right of ways.
    /// </summary>
    RightOfWaysOverlaps,

    /// <summary>
    /// Processes pi point transfer operation on all FeatureLines.
    /// </summary>
    PiPoints,


    /// <summary>
    /// Processes site assignment operation.
    /// </summary>
    Site,

    /// <summary>
    /// Processes grading operation.
    /// </summary>
    Grading
}
