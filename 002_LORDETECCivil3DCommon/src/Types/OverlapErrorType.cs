namespace LORDETEC.Civil3D.Common.Types;

/// <summary>
/// Defines the types of overlap detected between 
/// a modified node and its corresponding feature line or shape.
/// </summary>
public enum OverlapErrorType
{
    /// <summary>
    /// These map onto the Overlap members of GradingErrorType; the member name is kept exactly as
    /// spelled.
    /// </summary>
    Overlap,

    FullyEnclosed,

    PartialOverlap,

    GeomtricalError
}
