/*
 * Trims site names, treating null or whitespace as empty, then compares them ordinally ignoring
 * case, so " Site A " matches "site a" and null matches "   ".
 */
using System;

namespace LORDETEC.Civil3D.Common.Services;

public static class FeatureLineSiteNameComparer
{
    public static string NormalizeSiteName(string? siteName)
    {
        return string.IsNullOrWhiteSpace(siteName) ? string.Empty : siteName.Trim();
    }

    public static bool SitesMatch(string? wizardSiteName, string? featureLineSiteName)
    {
        return StringComparer.OrdinalIgnoreCase.Equals(
            NormalizeSiteName(wizardSiteName),
            NormalizeSiteName(featureLineSiteName));
    }
}
