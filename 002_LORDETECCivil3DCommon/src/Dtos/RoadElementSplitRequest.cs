/*
 * Carries the handles, layer, point and elevation for one split, and derives a text key that
 * identifies it.
 */
using System.Globalization;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Dtos;

/// <summary>One planned road-curve split at a lot-line / road-line intersection.</summary>
public sealed class RoadElementSplitRequest
{
    public string? RoadEdgeHandleId { get; set; }

    public string? LotLineHandleId { get; set; }

    public int LotLineEndpointIndex { get; set; }

    public string? LayerName { get; set; }

    public Point3dWrapper? IntersectionPoint { get; set; }

    public double LotLineElevation { get; set; }

    /// <summary>
    /// Returns null without a road handle or point. Otherwise the key is built in invariant culture
    /// with X and Y to four decimals: handle 1A, lot line null and point (10.123456, 5) give
    /// "1A::10.1235:5.0000".
    /// </summary>
    public string? BuildDedupeKey()
    {
        if (string.IsNullOrEmpty(RoadEdgeHandleId) || IntersectionPoint == null)
        {
            return null;
        }

        return string.Format(
            CultureInfo.InvariantCulture,
            "{0}:{1}:{2:F4}:{3:F4}",
            RoadEdgeHandleId,
            LotLineHandleId ?? string.Empty,
            IntersectionPoint.X,
            IntersectionPoint.Y);
    }
}
