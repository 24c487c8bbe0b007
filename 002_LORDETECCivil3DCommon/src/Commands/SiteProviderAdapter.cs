/*
 * Returns the handle of the named site. It reuses the site found by SiteManager.GetStaticSite and
 * creates one only when that returns null.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Production <see cref="ISiteProvider"/> backed by <see cref="SiteManager"/>.
    /// </summary>
    internal sealed class SiteProviderAdapter : ISiteProvider
    {
        public SiteHandle GetOrCreateSite(string siteName)
        {
            var site = (DBObject)SiteManager.GetStaticSite(siteName) ?? new SiteManager().CreateSite(siteName);
            return site.ObjectId.ToSiteHandle();
        }
    }
}
