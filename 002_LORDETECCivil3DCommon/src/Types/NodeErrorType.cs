namespace LORDETEC.Civil3D.Common.Types;

/// <summary>
/// Represents the detected relationship state of a node 
/// in relation to its corresponding feature line.
/// </summary>
public enum NodeErrorType
{
    /// <summary>
    /// None is last, so a default value reads as Overhang rather than no error.
    /// </summary>
    Overhang,
    
    Underhang,
    
    None
}
