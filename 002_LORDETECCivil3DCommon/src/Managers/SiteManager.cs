namespace LORDETEC.Civil3D.Common.Managers
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.Civil.ApplicationServices;
    using Autodesk.Civil.DatabaseServices;
    using LORDETEC.Civil3D.Common.Loggers;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Manages Civil 3D Site operations including creation and feature line placement.
    /// </summary>
    public class SiteManager
    {
        private Autodesk.AutoCAD.ApplicationServices.Document _doc;
        private CivilDocument _civilDoc;
        private Database _db;
        private List<string> _siteNames;
        private Site _selectedSite;
        private List<ObjectId> _siteIds;

        /// <summary>
        /// Gets or sets the list of site ObjectIds.
        /// </summary>
        public List<ObjectId> SiteIds { get => _siteIds; set => _siteIds = value; }

        /// <summary>
        /// Gets or sets the list of site names.
        /// </summary>
        public List<string> SiteNames { get => _siteNames; set => _siteNames = value; }

        /// <summary>
        /// Gets or sets the currently selected site.
        /// </summary>
        public Site SelectedSite
        {
            get => _selectedSite;
            set
            {
                // The setter keeps both caches in step with the assigned site; a null value throws
                // once either cache is non-null, because Name and ObjectId are read without a
                // check.
                _selectedSite = value;

                // Sanity check with site name
                if (_siteNames != null && !_siteNames.Any(sN =>
                   sN.Equals(value.Name)))
                {
                    _siteNames.Add(value.Name);
                }

                // Sanity check with site ObjectId
                if (_siteIds != null && !_siteIds.Any(sN =>
                   sN.Equals(value.ObjectId)))
                {
                    _siteIds.Add(value.ObjectId);
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SiteManager"/> class.
        /// </summary>
        public SiteManager()
        {
            // Get database
            _doc = DocumentManager.ActiveDocument;
            // Civil document and database are captured once here, so the caches and CreateSite
            // stay bound to whichever drawing was active at construction.
            _civilDoc = CivilApplication.ActiveDocument;
            _db = _doc.Database;

            // Get Site IDs
            SiteIds = _civilDoc.GetSiteIds().Cast<ObjectId>().ToList();

            // Load Site Names
            SiteNames = SiteIds.Select(GetSiteName).ToList();
        }

        /// <summary>
        /// Gets a site by name.
        /// </summary>
        /// <param name="siteName">The name of the site to find.</param>
        /// <returns>The site if found, otherwise null.</returns>
        public Site? GetSite(string siteName)
        {
            if (string.IsNullOrEmpty(siteName))
            {
                return null;
            }

            using var _ = TransactionContext.StartReadOnlyTransaction(DocumentManager.ActiveDocument, nameof(GetSite));
            // The scope above pushed a transaction onto the stack, so the top transaction is the
            // one it owns and is read back here instead of through the scope.
            var trans = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

            // Load all Site IDs
            var siteIndex = SiteNames.IndexOf(siteName);
            // SiteNames and SiteIds are parallel lists, so a name's index is also its id's index;
            // a cache filled outside this class that breaks that pairing returns the wrong site.
            if (siteIndex < 0)
                return null;

            // Open to retrieve site
            var siteId = SiteIds[siteIndex];
            return trans!.GetObject(siteId, OpenMode.ForRead) as Site;
        }

        /// <summary>
        /// Gets a site by name.
        /// </summary>
        /// <param name="siteName">The name of the site to find.</param>
        /// <returns>The site if found, otherwise null.</returns>
        public static Site? GetStaticSite(string siteName)
        {
            // Unlike GetSite, this re-reads every site from the active drawing on each call, so it
            // sees sites created since any cache was built, at the cost of opening all of them.
            if (string.IsNullOrEmpty(siteName))
            {
                return null;
            }

            using var _ = TransactionContext.StartReadOnlyTransaction(DocumentManager.ActiveDocument, nameof(GetStaticSite));
            var trans = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

            // Load all Site IDs
            var siteIds = CivilApplication.ActiveDocument.GetSiteIds().Cast<ObjectId>().ToList();
            // GetStaticSiteName reads the top transaction, so it depends on the read-only scope
            // opened above still being open while the names are built.
            var siteNames = siteIds.Select(site => GetStaticSiteName(site)).ToList();
            var siteIndex = siteNames.IndexOf(siteName);

            if (siteIndex >= 0)
            {
                var siteId = siteIds[siteIndex];
                return trans!.GetObject(siteId, OpenMode.ForRead) as Site;
            }

            return null;
        }

        /// <summary>
        /// Creates a site.
        /// </summary>
        /// <param name="siteName">The name of the site to create.</param>
        /// <returns>The site if created or found, otherwise safe null.</returns>
        public Site? CreateSite(string siteName)
        {
            if (string.IsNullOrEmpty(siteName))
            {
                return null;
            }

            using var _ = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(CreateSite));
            var trans = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

            // Create site
            var siteId = Site.Create(_civilDoc, siteName);
            // Site.Create returns only an id, so the site is opened here to read back the name it
            // was actually stored under.
            var site = trans!.GetObject(siteId, OpenMode.ForRead) as Site;

            // Add to caches if successful
            if (SiteNames != null)
                SiteNames.Add(site!.Name);
            else
                SiteNames = new List<string>() { site!.Name };

            // Either cache may have been set to null through its property, so each is rebuilt with
            // this one entry rather than appended to.
            if (SiteIds != null)
                SiteIds.Add(site!.ObjectId);
            else
                SiteIds = new List<ObjectId>() { site!.ObjectId };

            // Commit transaction
            _.Complete();

            return site;
        }

        /// <summary>
        /// Moves a feature line into a site.
        /// </summary>
        /// <param name="featureLineId">The ObjectId of the feature line.</param>
        /// <param name="site">The target site.</param>
        /// <returns>True if Civil 3D accepted the move, otherwise false.</returns>
        public static bool MoveFeatureLineToSite(ObjectId featureLineId, Site site)
        {
            // These checks return false for inputs known to fail, so callers see the same result
            // as a refused move without an exception being thrown and logged.
            if (site == null || !site.ObjectId.IsValid || !featureLineId.IsValid || featureLineId.IsErased)
            {
                return false;
            }

            try
            {
                // Only the four exception types below become false; any other exception reaches
                // the caller.
                FeatureLine.MoveToSite(featureLineId, site.ObjectId);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception autocadEx)
            {
                GradingFeatureLinesLogger.Instance.LogError("SiteManager.MoveFeatureLineToSite", "Civil 3D refused to move the feature line into the selected site", autocadEx);
                return false;
            }
            catch (Autodesk.Civil.CivilException civilEx)
            {
                GradingFeatureLinesLogger.Instance.LogError("SiteManager.MoveFeatureLineToSite", "Civil 3D refused to move the feature line into the selected site", civilEx);
                return false;
            }
            catch (InvalidOperationException invalidOpEx)
            {
                GradingFeatureLinesLogger.Instance.LogError("SiteManager.MoveFeatureLineToSite", "Civil 3D refused to move the feature line into the selected site", invalidOpEx);
                return false;
            }
            catch (ArgumentException argEx)
            {
                GradingFeatureLinesLogger.Instance.LogError("SiteManager.MoveFeatureLineToSite", "Civil 3D refused to move the feature line into the selected site", argEx);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves the edge wrapper's feature line into a site and records the outcome on the wrapper.
        /// </summary>
        /// <param name="edgeWrapper">The edge wrapper to update.</param>
        /// <param name="site">The site being processed.</param>
        public void AddFeatureLineToSite(ref EdgeWrapperBase edgeWrapper, Site site)
        {
            try
            {
                if (edgeWrapper == null || site == null)
                {
                    return;
                }

                // A missing feature line id becomes ObjectId.Null, which fails IsValid and leaves
                // the edge's site result untouched.
                var featureLineObjectId = edgeWrapper.FeatureLineObjectId ?? ObjectId.Null;
                if (!featureLineObjectId.IsValid || featureLineObjectId.IsErased)
                {
                    return;
                }

                var isInTargetSite = MoveFeatureLineToSite(featureLineObjectId, site);

                // A true result means only that the move did not throw, not that membership was
                // read back afterwards.
                if (isInTargetSite)
                {
                    edgeWrapper.Attributes.SiteResult.ActionResultType = Common.Types.ActionResultType.Valid;
                    edgeWrapper.Attributes.SiteResult.Value = site.Name;
                    edgeWrapper.Attributes.SiteResult.HandleId = site.ObjectId.Handle.ToString();
                    edgeWrapper.Attributes.SiteResult.Error = null;
                }
                else
                {
                    // On failure the previous Value and HandleId are kept, so only
                    // ActionResultType and Error describe this attempt.
                    edgeWrapper.Attributes.SiteResult.ActionResultType = Common.Types.ActionResultType.Invalid;
                    edgeWrapper.Attributes.SiteResult.Error = $"Feature line could not be added to site {site.Name}";
                }

                Common.Loggers.GradingFeatureLinesLogger.Debug(
                    isInTargetSite
                        ? $"Lot Line {featureLineObjectId.Handle} is in site {site.Name}"
                        : $"Lot Line {featureLineObjectId.Handle} could NOT be placed in site {site.Name}");
            }
            catch (Exception ex)
            {
                // Attributes or SiteResult may be the very thing that threw, so each is re-checked
                // before the failure is written.
                if (edgeWrapper?.Attributes?.SiteResult != null)
                {
                    edgeWrapper.Attributes.SiteResult.ActionResultType = Common.Types.ActionResultType.Invalid;
                    edgeWrapper.Attributes.SiteResult.Error = ex.Message;
                }
            }
        }

        /// <summary>
        /// Gets the name of a site.
        /// </summary>
        /// <param name="siteId">The ObjectId of the site.</param>
        /// <returns>The name of the site.</returns>
        public string GetSiteName(ObjectId siteId)
        {
            string? siteName = null;

            try
            {
                using var _ = TransactionContext.StartReadOnlyTransaction(DocumentManager.ActiveDocument, nameof(GetSiteName));
                var trans = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

                // A non-site id gives null here; the null-forgiving operator only hides that from
                // the compiler, and the null reaches the caller.
                return (trans!.GetObject(siteId, OpenMode.ForRead) as Site)?.Name!;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogMessage($"Could not get site {siteId}: {ex.Message}", LogLevel.Warning);
                GradingFeatureLinesLogger.Debug($"\nCould not get site {siteId}{ex.Message}");
            }

            // Reached only after a logged failure, so the caller receives null despite the
            // non-nullable return type.
            return siteName!;
        }

        /// <summary>
        /// Gets the name of a site using the cached document database.
        /// </summary>
        /// <param name="siteId">The ObjectId of the site.</param>
        /// <returns>The name of the site, or null if not found.</returns>
        public static string? GetStaticSiteName(ObjectId siteId)
        {
            // No transaction is opened here; the caller must already hold one on this database, or
            // TopTransaction is null and this throws.
            var trans = DocumentManager.DocumentDatabase.TransactionManager.TopTransaction;

            return (trans.GetObject(siteId, OpenMode.ForRead) as Site)?.Name;
        }

        internal static bool CanGetSiteByName(string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                return !string.IsNullOrWhiteSpace(GetStaticSite(name)?.Name);
            }

            return false;
        }

        /// <summary>
        /// Returns true if the feature line belongs to the given site.
        /// </summary>
        public bool IsFeatureLineInSite(ObjectId featureLineObjectId, Site site)
        {
            try
            {
                if (!featureLineObjectId.IsValid || site == null || !site.ObjectId.IsValid)
                    return false;

                return Services.FeatureLineSiteResolver.IsFeatureLineInSite(featureLineObjectId, site.ObjectId);
            }
            catch (Exception ex)
            {
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nError checking if feature line is in site: {ex.Message}\n");
                return false;
            }
        }
    }
}
