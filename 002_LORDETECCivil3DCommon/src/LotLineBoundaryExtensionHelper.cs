/*
 * Decides whether an edge endpoint already meets a boundary. It checks the property-line, pond
 * top-of-bank, limit-of-grade and limit-of-exclusion extension results stored for that endpoint
 * against the document-wide endpoint match tolerance.
 */
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common;


internal static class LotLineBoundaryExtensionHelper
{
    internal static bool HasBoundaryIntersectionAtEndpoint(EdgeWrapperBase edge, int endpointIndex)
    {
        if (edge == null)
            return false;

        double tolerance = DocumentManager.EndpointMatchTolerance;

        // Short-circuits: the first boundary kind that qualifies returns true.
        return IsValidBoundaryExtensionAtEndpoint(edge.PropertyLineExtensionInfo, endpointIndex, tolerance)
            || IsValidBoundaryExtensionAtEndpoint(edge.PondTopOfBankExtensionInfo, endpointIndex, tolerance)
            || IsValidBoundaryExtensionAtEndpoint(edge.LimitOfGradeExtensionInfo, endpointIndex, tolerance)
            || IsValidBoundaryExtensionAtEndpoint(edge.LimitOfExclusionExtensionInfo, endpointIndex, tolerance);
    }

    private static bool IsValidBoundaryExtensionAtEndpoint(List<ExtensionInfo> extensionInfos, int endpointIndex, double tolerance)
    {
        // endpointIndex selects the entry in each list; a missing list or one too short counts as
        // no intersection.
        if (extensionInfos == null || extensionInfos.Count <= endpointIndex)
            return false;

        ExtensionInfo info = extensionInfos[endpointIndex];

        // All three conditions must hold; the distance test is inclusive of the tolerance.
        return info.IsValid
            && info.IsNaked
            && info.ClosestDistance <= tolerance;
    }
}
