namespace LORDETEC.Civil3D.Common.Types;

/// <summary>
/// Enum to be used as intersection geometry type to accomodate results
/// </summary>
public enum OverlapGeometryType
{
    /// <summary>
    /// Pairs are listed in one order only, so callers must normalize, for example treating
    /// ArcToLine as LineToArc.
    /// </summary>
    LineToLine,
    
    LineToArc,

    LineToPolyline,

    LineToCircle,
    
    ArcToArc,

    ArcToPolyline,

    ArcToCircle,

    PolylineToPolyline,

    PolylineToCircle,
    
    CircleToCircle,

    /// <summary>
    /// Mixed is the final result when pairs of different kinds are combined; Unknown marks a value
    /// not yet processed.
    /// </summary>
    Mixed, // Default final level.

    Unknown // Default before processing.
}
