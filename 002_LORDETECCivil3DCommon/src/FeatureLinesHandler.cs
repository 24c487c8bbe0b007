using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Runs the feature line steps of a block's lot elements: Handle picks the handler of a step,
    /// ExecuteAction runs it. Each step starts from the elements the previous step left, and
    /// BlockLotElements gives them back after the last one.
    /// </summary>
    public class FeatureLinesHandler
    {
        private readonly Site _site;
        private readonly SiteManager _siteManager;
        private readonly SurfaceWrapper _roadSurface;
        private readonly bool _serviceOnly;
        private BlockLotElements _blockLotElements;
        private IFeatureLineHandler _handler;

        public FeatureLinesHandler(BlockLotElements blockLotElements, Site site, SiteManager siteManager)
        {
            _blockLotElements = blockLotElements;
            _site = site;
            _siteManager = siteManager;
        }

        /// <summary>
        /// Without a site: for deleting the elements' feature lines.
        /// </summary>
        public FeatureLinesHandler(BlockLotElements blockLotElements)
        {
            _blockLotElements = blockLotElements;
        }

        /// <summary>
        /// For adding PI points; serviceOnly gives the new points their elevations from the road
        /// surface.
        /// </summary>
        public FeatureLinesHandler(BlockLotElements blockLotElements, SurfaceWrapper roadSurface, Site site, bool serviceOnly)
        {
            _blockLotElements = blockLotElements;
            _roadSurface = roadSurface;
            _site = site;
            _serviceOnly = serviceOnly;
        }

        /// <summary>
        /// Without lot elements: for reading the feature lines of a site.
        /// </summary>
        public FeatureLinesHandler(Site site)
        {
            _site = site;
        }

        public BlockLotElements BlockLotElements => _handler?.BlockLotElements ?? _blockLotElements;

        /// <summary>
        /// Feature lines found by the GetFeatureLinesFromSite step; null before it ran.
        /// </summary>
        public List<ObjectId> FeatureLineIds => (_handler as GetFeatureLinesFromSiteHandler)?.FeatureLineIds;

        public void Handle(FeatureLineProcessType processType)
        {
            // The next handler starts from what the previous one left.
            _blockLotElements = BlockLotElements;
            _handler = processType switch
            {
                FeatureLineProcessType.GetAllFeatureLines => new GetAllFeatureLinesHandler(_site, _blockLotElements),
                FeatureLineProcessType.CreateFeatureLine => new CreateFeatureLinesHandler(_blockLotElements, _site, _siteManager),
                FeatureLineProcessType.AddPiPoints => new AddPiPointsToFeatureLinesHandler(_blockLotElements, _roadSurface, _serviceOnly),
                FeatureLineProcessType.GetFeatureLinesFromSite => new GetFeatureLinesFromSiteHandler(_site),
                FeatureLineProcessType.DeleteFeatureLines => new DeleteFeatureLinesHandler(_blockLotElements),
                _ => throw new ArgumentOutOfRangeException(nameof(processType), processType, null)
            };
        }

        /// <summary>
        /// Runs the chosen step with the host's progress meter.
        /// </summary>
        public void ExecuteAction()
        {
            RequireHandler().ExecuteAction();
        }

        /// <summary>
        /// Runs the chosen step without a progress meter.
        /// </summary>
        public void Execute()
        {
            RequireHandler().Execute();
        }

        private IFeatureLineHandler RequireHandler()
        {
            return _handler ?? throw new InvalidOperationException("Call Handle before running a feature line step.");
        }
    }
}
