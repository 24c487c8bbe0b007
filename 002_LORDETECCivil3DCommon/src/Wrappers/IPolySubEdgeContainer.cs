using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Wrappers;

/// <summary>
/// Shared contract for parent edges that compute sub-edge segments.
/// </summary>
public interface IPolySubEdgeContainer
{
    /// <summary>
    /// Gets or sets the list of sub-edge segments that compose this polyline.
    /// </summary>
    List<EdgeWrapperBase> SubEdgeWrappers { get; set; }

    /// <summary>
    /// Gets a value indicating whether closely-spaced nodes exist that should be preserved.
    /// </summary>
    bool HasDenseFeatureLineNodes { get; }

    /// <summary>
    /// Preserves closely-spaced nodes as control points in a locked feature line.
    /// </summary>
    /// <param name="nodes">All graph nodes.</param>
    void PreserveDenseFeatureLineNodes(IReadOnlyList<NodeWrapper> nodes);

    /// <summary>
    /// Adds a single edge as a sub-segment to the parent's <see cref="SubEdgeWrappers"/> list.
    /// </summary>
    /// <param name="edge">The edge to add.</param>
    /// <param name="setAttributes">
    /// When <c>true</c>, resets name suffix, layer name, and color/linetype IDs.
    /// </param>
    void AddSubSegment(EdgeWrapperBase edge, bool setAttributes = true);

    /// <summary>
    /// Batch-adds a list of edges as sub-segments to the parent.
    /// </summary>
    /// <param name="edges">The edges to add.</param>
    void AddSubSegments(List<EdgeWrapperBase> edges);
}
