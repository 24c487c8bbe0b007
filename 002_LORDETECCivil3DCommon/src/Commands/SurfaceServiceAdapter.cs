using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Commands.Production;
using LORDETEC.Civil3D;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Adapts <see cref="SurfaceManager"/> to <see cref="ISurfaceService"/>. The surface is built with
    /// the fixed surface, spot, marker, drainage-marker and slope style names. The input Dtos.BlockLots
    /// is passed straight through.
    /// </summary>
    internal sealed class SurfaceServiceAdapter : ISurfaceService
    {
        /// <summary>Builds the surface, applies contours and labels, and returns the surface's handle.</summary>
        public CadEntityHandle CreateSurfaceAndApplyLabels(
            string exportName,
            IReadOnlyList<FeatureLineHandle> featureLines,
            BlockLots blockLots,
            SiteHandle siteId,
            IReadOnlyList<CadEntityHandle> selectedSurfaceObjectIds = null)
        {
            // The style names and the three false flags are fixed here; every export surface gets
            // the same styles and options.
            var surfaceId = SurfaceManager.CreateSurfaceAndApplyLabels(
                exportName,
                featureLines,
                blockLots,
                HandleConversions.ToObjectId(siteId),
                "lordetec_Surface_Style",
                "lordetec_Spot_Style",
                "lordetec_Marker_Style",
                "lordetec_Drainage_Marker_Style",
                "lordetec_Slope_Style",
                false,
                false,
                false,
                HandleConversions.ToObjectIds(selectedSurfaceObjectIds ?? new List<CadEntityHandle>()));
            // A null selected-surface list is replaced by an empty one before conversion, so the
            // manager never receives null.
            return HandleConversions.ToEntityHandle(surfaceId);
        }
    }
}
