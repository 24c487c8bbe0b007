namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// Owns the materialization point for resolved node elevations.
/// Only promotes a Z-coordinate to Elevation when Elevation is absent.
/// Returns false when no elevation value is available from either source.
/// </summary>
internal static class NodeElevationResolver
{
    /// <summary>
    /// Returns true and sets <paramref name="elevation"/> when a non-zero value
    /// is available from Elevation or the original position Z-coordinate.
    /// </summary>
    internal static bool TryGetResolvedElevation(NodeWrapper? node, out double elevation)
    {
        // Resolves a node's height from Elevation first, then the Z of its original position; a
        // null node or missing position gives false.
        elevation = 0.0;
        if (node == null)
            return false;

        var zWasMissing = node.OriginalPosition?.Z ?? 0.0;
        return ElevationResolutionPolicy.TryResolveElevation(
            node.Elevation, zWasMissing, out elevation);
    }

    /// <summary>
    /// Normalizes the node by writing the resolved elevation to Elevation and
    /// to the original position Z-coordinate. Returns false when no elevation
    /// could be resolved.
    /// </summary>
    internal static bool TryNormalizeNode(NodeWrapper node)
    {
        // Writes the resolved value to both Elevation and Z so the two agree afterwards; with no
        // position only Elevation is set.
        if (!TryGetResolvedElevation(node, out var resolved))
            return false;

        node.Elevation = resolved;
        if (node.OriginalPosition != null)
            node.OriginalPosition.Z = resolved;

        return true;
    }

    /// <summary>
    /// Populates the Elevation field from the original position Z-coordinate
    /// when Elevation is absent. Returns true only when something was written.
    /// </summary>
    internal static bool FillMissingElevationFromZ(NodeWrapper node)
    {
        // Copies Z into Elevation only when Elevation is unresolved and Z is resolved; a usable
        // Elevation is never overwritten.
        if (node?.OriginalPosition == null)
            return false;

        if (ElevationResolutionPolicy.HasResolvedElevation(node.Elevation))
            return false;

        if (!ElevationResolutionPolicy.HasResolvedElevation(node.OriginalPosition.Z))
            return false;

        node.Elevation = node.OriginalPosition.Z;
        return true;
    }
}
