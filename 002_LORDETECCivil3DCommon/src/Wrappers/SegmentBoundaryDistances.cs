namespace LORDETEC.Civil3D.Common.Wrappers;

/// <summary>
/// Contains nearest and furthest distances from polygon boundary edges to a sub-segment midpoint,
/// plus the piecewise boundary length sampled along the segment at max-edge-length intervals.
/// </summary>
public struct SegmentBoundaryDistances
{
    /// <summary>Gets the nearest boundary edge distance.</summary>
    public double Nearest;

    /// <summary>Gets the furthest boundary edge distance.</summary>
    public double Furthest;

    /// <summary>
    /// Gets the piecewise boundary length sampled along the segment at max-edge-length intervals.
    /// For a straight segment this approximates the segment length; for a curved segment it
    /// approximates the arc-length.
    /// </summary>
    public double SampledLength;
}
