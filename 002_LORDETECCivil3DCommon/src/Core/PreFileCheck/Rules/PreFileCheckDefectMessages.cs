/*
 * Builds the user-facing text for every defect kind shown here from layer names, handles,
 * distances and counts. Layer names pass through Describe, surface names through DescribeSurface,
 * and distances through FormatDistance, so the same value reads the same in every message. Numbers
 * use the invariant culture, so the output does not change with the machine's locale.
 */
using System;
using System.Globalization;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules;

/// <summary>
/// Single source of truth for Pre-File Check defect copy.
/// </summary>
public static class PreFileCheckDefectMessages
{
    private const string DistanceFormat = "F3";

    /// <summary>
    /// An exact zero prints as 0, a value that rounds to zero at three places uses scientific form,
    /// e.g. 0.0004 gives 4.000E-04, and the rest use three decimals, e.g. 5 gives 5.000.
    /// </summary>
    private static string FormatDistance(double distance)
    {
        if (distance == 0.0)
            return "0";

        // Sub-milli-foot distances display as zero at 3dp; show scientific notation instead.
        if (Math.Round(distance, 3) == 0.0)
            return distance.ToString("0.000E+00", CultureInfo.InvariantCulture);

        return distance.ToString(DistanceFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing partner layer reads as another element, and the partner handle is appended after a
    /// space only when one is given.
    /// </summary>
    public static string NakedNodeHang(string layerName, double distance, string partnerLayerName, string partnerHandle)
    {
        var partner = string.IsNullOrEmpty(partnerLayerName) ? "another element" : Describe(partnerLayerName);
        var handle = string.IsNullOrEmpty(partnerHandle) ? string.Empty : " " + partnerHandle;
        return $"Open endpoint on {Describe(layerName)} is {FormatDistance(distance)} from {partner}{handle}. It is not topologically connected; verify the intended termination before grading.";
    }

    public static string NakedNodeNoPartner(string layerName, double searchDistance)
    {
        return $"Open endpoint on {Describe(layerName)} has no nearby geometry within {FormatDistance(searchDistance)}. Verify the intended termination before grading.";
    }

    /// <summary>Road centre line split into disconnected sections.</summary>
    public static string DisconnectedSpine(int componentCount, int edgeCount)
    {
        // componentCount fills the total in the first clause and edgeCount the segment count of
        // the reported section.
        return $"Road centre line is split into {componentCount.ToString(CultureInfo.InvariantCulture)} disconnected sections; " +
               $"this section ({edgeCount.ToString(CultureInfo.InvariantCulture)} segments) is not connected to the main spine.";
    }

    public static string MissingRoadCenterLine()
    {
        return "No road centre line collected — the road spine cannot be verified.";
    }

    public static string OpenBoundary(string layerName, double gapDistance)
    {
        return $"{Describe(layerName)} is not a closed boundary: ends are {FormatDistance(gapDistance)} apart.";
    }

    /// <summary>
    /// ClosedBoundaryRule uses this when a hard-blocking boundary layer holds no edges.
    /// </summary>
    public static string MissingBoundary(string layerName)
    {
        return $"No {Describe(layerName)} collected — a closed boundary is required.";
    }

    /// <summary>The boundary must be a Civil Feature Line.</summary>
    public static string NotFeatureLineBoundary(string layerName)
    {
        return $"{Describe(layerName)} must be a closed Civil Feature Line — polylines are not accepted.";
    }

    public static string ZeroElevationBoundary(string layerName)
    {
        return $"{Describe(layerName)} Feature Line has zero elevation at one or more points.";
    }

    /// <summary>
    /// A null handle prints as ?, and the overlap length is shown without a unit.
    /// </summary>
    public static string Overlap(double overlapLength, string layerA, string handleA, string layerB, string handleB)
    {
        return $"{Describe(layerA)} {handleA ?? "?"} and {Describe(layerB)} {handleB ?? "?"} share {FormatDistance(overlapLength)} of coincident geometry; remove or trim the duplicate span.";
    }

    public static string DegenerateEdge(string layerName, string handle, int? subIndex, int subCount, double segmentLength)
    {
        // The sub-part note appears only when subIndex is set and subCount exceeds one, and it
        // shows subIndex one-based, e.g. subIndex 0 with subCount 3 reads · sub 1 of 3.
        var sub = subIndex.HasValue && subCount > 1 ? $" · sub {(subIndex.Value + 1).ToString(CultureInfo.InvariantCulture)} of {subCount.ToString(CultureInfo.InvariantCulture)}" : string.Empty;
        return $"{Describe(layerName)} {handle ?? "?"}{sub} contains a near-zero {FormatDistance(segmentLength)} ft segment. Review or remove this geometry sliver before grading.";
    }

    /// <summary>
    /// The total length goes through FormatDistance, while the count prints as an invariant-culture
    /// integer.
    /// </summary>
    public static string OverlapVolumeExceeded(int significantOverlapCount, double totalOverlapLength)
    {
        return $"This file has {significantOverlapCount.ToString(CultureInfo.InvariantCulture)} significant overlaps totalling {FormatDistance(totalOverlapLength)} — too many to process. Resolve the overlaps below before continuing.";
    }

    /// <summary>
    /// Takes no layer name because ClosedPolylinePolicyRule calls it only for lot lines.
    /// </summary>
    public static string ClosedLotLine()
    {
        return "Lot line is a closed polyline — lot lines may not be closed under any circumstances.";
    }

    public static string UnexpectedClosedPolyline(string layerName)
    {
        return $"{Describe(layerName)} is a closed polyline — closed polylines are only expected for property boundary, ponds, and the other negotiable boundary layers. Confirm this is intentional.";
    }

    /// <summary>
    /// A null or empty name reads as Surface alone; otherwise the name is shown in quotes after the
    /// word Surface.
    /// </summary>
    private static string DescribeSurface(string surfaceName)
    {
        return string.IsNullOrEmpty(surfaceName) ? "Surface" : $"Surface \"{surfaceName}\"";
    }

    /// <summary>
    /// Surface-size rule outcomes: no surface selected, unreadable surface, Warning and Hard.
    /// </summary>
    public static string SurfaceSizeNotVerified()
    {
        return "No road surface was selected — surface size was not verified.";
    }

    /// <summary>
    /// SurfaceSizeRule passes the handle string here when a surface could not be opened, and the
    /// surface name when its triangles could not be counted; both get the same quoting.
    /// </summary>
    public static string SurfaceUnreadable(string surfaceIdentifier)
    {
        return $"{DescribeSurface(surfaceIdentifier)} could not be opened — surface size was not verified.";
    }

    /// <summary>
    /// The Warning and Hard variants share one form and differ only in their closing advice.
    /// </summary>
    public static string SurfaceSizeWarning(string surfaceName, long triangleCount)
    {
        return $"{DescribeSurface(surfaceName)} has {triangleCount.ToString(CultureInfo.InvariantCulture)} triangles — this is large enough to slow 3D processing. Consider simplifying it.";
    }

    public static string SurfaceSizeExceeded(string surfaceName, long triangleCount)
    {
        return $"{DescribeSurface(surfaceName)} has {triangleCount.ToString(CultureInfo.InvariantCulture)} triangles — too large to process. Simplify or replace it before continuing.";
    }

    /// <summary>No road surface was selected, so lot-line elevation coverage was not checked.</summary>
    public static string LotLineCoverageNotVerified()
    {
        return "No road surface was selected — lot-line elevation coverage was not verified.";
    }

    /// <summary>The Limit of Grade boundary is missing or not a closed boundary, so the coverage
    /// check is unscoped and checks every qualifying lot-line node.</summary>
    public static string LotLineCoverageGateUnavailable()
    {
        return "Limit of grade is missing or not a closed boundary — lot-line coverage checks could not be scoped to the graded area, so every qualifying lot-line node is checked.";
    }

    /// <summary>The lot-line node reported no usable elevation.</summary>
    public static string LotLineOutsideSurface(string failureText)
    {
        // An empty or null failureText falls back to no usable elevation.
        var reason = string.IsNullOrEmpty(failureText) ? "no usable elevation" : failureText;
        return $"Lot line will not get an elevation during grading: {reason}.";
    }

    /// <summary>The right-of-way runs outside the road surface, so grading has no road
    /// elevation there.</summary>
    public static string RightOfWayOutsideSurface(double gapLength)
    {
        // A positive gap reports its length; a zero or negative gap falls back to the point-only
        // wording.
        if (gapLength > 0.0)
            return $"Right of way runs outside the road surface for {FormatDistance(gapLength)}. Grading has no road elevation there; extend the surface or move the right of way onto it.";
        return "Right of way leaves the road surface at this point. Grading has no road elevation there; extend the surface or move the right of way onto it.";
    }

    /// <summary>No road surface was selected, so right-of-way surface coverage was not checked.</summary>
    public static string RightOfWayCoverageNotVerified()
    {
        return "No road surface was selected — right-of-way surface coverage was not verified.";
    }

    private static string Describe(string layerName)
    {
        // Null or empty names read as element; otherwise underscores become spaces, e.g. Pond_Top
        // reads as Pond Top.
        return string.IsNullOrEmpty(layerName) ? "element" : layerName.Replace('_', ' ');
    }
}
