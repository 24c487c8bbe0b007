/*
 * Finds which Civil 3D site holds a feature line by walking the document's sites and checking each
 * site's feature line ids. ResolveSiteName opens each site through the transaction it is given,
 * but the membership check reopens the site through the active document's top transaction, so a
 * top transaction must be running there. A line found in no site, or listed as siteless, yields an
 * empty name. The name helpers forward to FeatureLineSiteNameComparer.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Services;

public static class FeatureLineSiteResolver
{
    public static string NormalizeSiteName(string? siteName)
        => FeatureLineSiteNameComparer.NormalizeSiteName(siteName);

    public static bool SitesMatch(string? wizardSiteName, string? featureLineSiteName)
        => FeatureLineSiteNameComparer.SitesMatch(wizardSiteName, featureLineSiteName);

    public static string ResolveSiteName(
        ObjectId featureLineId,
        Transaction tr,
        CivilDocument civilDoc)
    {
        if (civilDoc == null || tr == null || !featureLineId.IsValid || featureLineId.IsErased)
            return string.Empty;

        // Sites are tried in the order GetSiteIds returns them, and the first one that contains
        // the line wins. Erased ids and ids that are not Site objects are skipped.
        foreach (ObjectId siteId in civilDoc.GetSiteIds())
        {
            if (!siteId.IsValid || siteId.IsErased)
                continue;

            if (tr.GetObject(siteId, OpenMode.ForRead) is not Site site)
                continue;

            if (IsFeatureLineInSite(featureLineId, site))
                return site.Name ?? string.Empty;
        }

        foreach (var sitelessId in civilDoc.GetSitelessFeatureLineIds())
        {
            if ((ObjectId)sitelessId == featureLineId)
                return string.Empty;
        }

        return string.Empty;
    }

    public static bool IsFeatureLineInSite(ObjectId featureLineObjectId, Site site)
    {
        if (site == null)
            return false;

        return IsFeatureLineInSite(featureLineObjectId, site.ObjectId);
    }

    public static bool IsFeatureLineInSite(ObjectId featureLineObjectId, ObjectId siteId)
    {
        if (!featureLineObjectId.IsValid || !siteId.IsValid || siteId.IsErased)
            return false;

        // The transaction used here is the active document's top transaction, not one passed by
        // the caller. With none open, the answer is false.
        var doc = DocumentManager.ActiveDocument;
        var tr = doc?.Database?.TransactionManager?.TopTransaction;
        if (tr == null)
            return false;

        var site = tr.GetObject(siteId, OpenMode.ForRead) as Site;
        if (site == null)
            return false;

        ObjectIdCollection featureLineIds = site.GetFeatureLineIds();
        if (featureLineIds == null)
            return false;
        foreach (ObjectId id in featureLineIds)
        {
            if (id == featureLineObjectId)
                return true;
        }

        return false;
    }
}
