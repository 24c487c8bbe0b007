/*
 * Bundles what is needed to build and label a main surface and zone surfaces: an export name,
 * feature lines, lot data, style names, label settings, surface names, a lot-set boundary and zone
 * options. The constructor throws ArgumentNullException for any of the seven required references,
 * which leaves LotSetBoundary as the only property that can be null. A missing road surface list
 * is replaced with an empty one.
 */
using LORDETEC.Civil3D.Common.Dtos;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Commands
{
    public sealed class SurfaceCreationRequest
    {
        public string ExportName { get; }
        public IReadOnlyList<FeatureLineHandle> FeatureLines { get; }
        public BlockLots BlockLots { get; }
        public StyleNames StyleNames { get; }
        public LabelSettings Settings { get; }
        public string MainSurfaceName { get; }
        public string ZoneSurfaceName { get; }
        public IRingSource LotSetBoundary { get; }
        public bool LabelZoneSurfaces { get; }
        public bool UseZoneHighCentralPoints { get; }
        public bool AddZoneCogoPoints { get; }
        public IReadOnlyList<string> RoadSurfaceHandles { get; }

        public SurfaceCreationRequest(
            string exportName,
            IReadOnlyList<FeatureLineHandle> featureLines,
            BlockLots blockLots,
            StyleNames styleNames,
            LabelSettings settings,
            string mainSurfaceName,
            string zoneSurfaceName,
            IRingSource lotSetBoundary,
            bool labelZoneSurfaces = false,
            bool useZoneHighCentralPoints = false,
            bool addZoneCogoPoints = false,
            IReadOnlyList<string> roadSurfaceHandles = null)
        {
            ExportName = exportName ?? throw new ArgumentNullException(nameof(exportName));
            FeatureLines = featureLines ?? throw new ArgumentNullException(nameof(featureLines));
            BlockLots = blockLots ?? throw new ArgumentNullException(nameof(blockLots));
            StyleNames = styleNames ?? throw new ArgumentNullException(nameof(styleNames));
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            MainSurfaceName = mainSurfaceName ?? throw new ArgumentNullException(nameof(mainSurfaceName));
            ZoneSurfaceName = zoneSurfaceName ?? throw new ArgumentNullException(nameof(zoneSurfaceName));
            // Not checked for null, so code that reads this property must handle a request with no
            // boundary.
            LotSetBoundary = lotSetBoundary;
            // These three flags default to false when the caller omits them.
            LabelZoneSurfaces = labelZoneSurfaces;
            UseZoneHighCentralPoints = useZoneHighCentralPoints;
            AddZoneCogoPoints = addZoneCogoPoints;
            // Never null after construction, so consumers can enumerate it directly.
            RoadSurfaceHandles = roadSurfaceHandles ?? new List<string>();
        }
    }
}
