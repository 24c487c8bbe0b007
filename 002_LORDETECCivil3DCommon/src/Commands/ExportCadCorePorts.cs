using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Commands.Production;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Adapts <see cref="CurbManager"/> to <see cref="ICurbService"/>. The input Dtos.BlockLots
    /// is passed straight through to <see cref="CurbManager"/>.
    /// </summary>
    internal sealed class CurbServiceAdapter : ICurbService
    {
        /// <summary>Generates the curb feature lines and returns their resolved handles.</summary>
        public IReadOnlyList<FeatureLineHandle> GenerateCurbsFeatureLines(string exportName, BlockLots blockLots, SiteHandle siteId)
        {
            // The site handle is converted to an ObjectId at this seam; the manager works only
            // with database ids.
            var ids = CurbManager.GenerateCurbsFeaturelines(exportName, blockLots, HandleConversions.ToObjectId(siteId));
            // The ids are converted back to handles before crossing into the core, which sees no
            // ObjectIds.
            return HandleConversions.ToHandles(ids);
        }
    }

    /// <summary>
    /// Adapts <see cref="SetbackManager"/> to <see cref="ISetbackService"/>. The input Dtos.BlockLots
    /// is passed straight through.
    /// </summary>
    internal sealed class SetbackServiceAdapter : ISetbackService
    {
        /// <summary>Generates the setback feature lines and returns their resolved handles.</summary>
        public IReadOnlyList<FeatureLineHandle> GenerateSetbackFeatureLines(string exportName, BlockLots blockLots, SiteHandle siteId)
        {
            // Same conversion pattern as the curb adapter: site handle in, feature-line handles
            // out.
            var ids = SetbackManager.GenerateSetbackFeaturelines(exportName, blockLots, HandleConversions.ToObjectId(siteId));
            return HandleConversions.ToHandles(ids);
        }
    }

    /// <summary>
    /// Core adapter for swale feature-line generation.
    /// </summary>
    internal sealed class SwaleServiceAdapter : ISwaleService
    {
        /// <summary>Generates the swale feature lines and returns their resolved handles.</summary>
        public IReadOnlyList<FeatureLineHandle> GenerateSwaleFeatureLines(string exportName, BlockLots blockLots, SiteHandle siteId)
        {
            // Swale lines follow the same handle-in, handle-out conversion as curbs and setbacks.
            var ids = SwaleManager.GenerateSwaleFeaturelines(exportName, blockLots, HandleConversions.ToObjectId(siteId));
            return HandleConversions.ToHandles(ids);
        }
    }

    /// <summary>
    /// Adapts <see cref="DrainageManager"/> to <see cref="IDrainageService"/>. The input Dtos.BlockLots
    /// is passed straight through to <see cref="DrainageManager"/>.
    /// </summary>
    internal sealed class DrainageServiceAdapter : IDrainageService
    {
        /// <summary>Places the drainage points and returns how many were created (0 when none).</summary>
        public int SaveDrainagePoints(string exportName, BlockLots blockLots)
        {
            var ids = DrainageManager.SaveDrainagePoints(exportName, blockLots);
            // A null result from the manager is reported as 0 points rather than passed on.
            return ids?.Count ?? 0;
        }
    }

    /// <summary>
    /// Adapts <see cref="LotLabelPlacer"/> to <see cref="ILotLabelService"/>. Returns the placed labels as
    /// database-resolved handles. The input Dtos.BlockLots is passed straight through to
    /// <see cref="LotLabelPlacer"/>.
    /// </summary>
    internal sealed class LotLabelServiceAdapter : ILotLabelService
    {
        /// <summary>Places the per-lot labels and returns their database-resolved handles.</summary>
        public IReadOnlyList<CadEntityHandle> PlaceLotLabels(string exportName, BlockLots blockLots, LotLabelOptions options)
        {
            var ids = LotLabelPlacer.PlaceLotLabels(exportName, blockLots, options);
            // Each placed label id is converted one by one, so the output keeps the placer's order
            // and count.
            return ids.Select(id => HandleConversions.ToEntityHandle(id)).ToList();
        }
    }

    /// <summary>
    /// Adapts <see cref="WallLabelManager"/> to <see cref="IWallLabelService"/>. The input
    /// Dtos.BlockLots is passed straight through, and the placed wall labels are read
    /// back from <see cref="GradingStateManager.WallLabels"/>. Returns the placed labels as
    /// database-resolved handles.
    /// </summary>
    internal sealed class WallLabelServiceAdapter : IWallLabelService
    {
        /// <summary>Places the wall labels and returns their database-resolved handles.</summary>
        public IReadOnlyList<CadEntityHandle> PlaceWallLabels(string exportName, BlockLots blockLots, LotLabelOptions options, WallLabelTypes wallLabelTypes)
        {
            var domain = new WallLabelDomain();
            var renderer = new AcadWallRenderer();
            // A fresh domain and renderer are built per call, so no wall-label state is carried on
            // the adapter.
            var manager = new WallLabelManager(domain, renderer);

            manager.PlaceWallLabels(exportName, blockLots, options, wallLabelTypes);

            // The manager returns nothing; its results are read from shared state keyed by export
            // name, so this lookup must follow placement.
            if (!GradingStateManager.WallLabels.TryGetValue(exportName, out var ids))
            {
                // An export with no recorded wall labels yields an empty list rather than null.
                return new List<CadEntityHandle>();
            }

            return ids.Select(id => HandleConversions.ToEntityHandle(id)).ToList();
        }
    }
}
