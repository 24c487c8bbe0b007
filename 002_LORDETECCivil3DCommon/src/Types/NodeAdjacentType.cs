namespace LORDETEC.Civil3D.Common.Types;


/// <summary>
/// Defines how a node relates to another linear network,
/// typically used for alignment or infrastructure connection checks.
/// 
/// Missed   → The node is completely absent from the target network.  
/// Naked    → The node exists in the target network but lacks directional adjacency,
///            indicating a potential connectivity flaw.  
/// Adjacent → The node exists in the target network and participates in a 
///            neighbor-consistent graph structure (correct flow direction, 
///            no component or dead-end anomalies).
/// </summary>
public enum NodeAdjacentType
{
    /// <summary>
    /// Missed is zero, so an unset value reads as absent from the target network. The declared
    /// order runs from weakest to strongest link, as listed in the summary.
    /// </summary>
    Missed,

    Naked,

    Adjacent
}
