/*
 * Adds slope, spot elevation and drainage labels to a main surface and to any number of zone
 * surfaces, following the flags in LabelSettings and the styles in a StyleSet. ApplyLabels does
 * all its work through ISurfaceGateway. It labels the main surface first, using its feature lines,
 * and then labels each zone surface using that zone's boundary rings. One dedup context is created
 * only when zone pairs exist, and the same context is passed to every call across main and zone
 * labelling. Inputs gathers these values and has two constructors: one takes a list of zone pairs,
 * and the other takes at most one zone.
 */
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Commands
{
    public static class LabelOrchestrator
    {
        public static void ApplyLabels(Inputs inputs, ISurfaceGateway gateway)
        {
            // With no zones, ctx is null, and every gateway call below receives null.
            var ctx = inputs.ZonePairs.Count > 0 ? gateway.CreateDedupContext() : null;

            // A null main surface skips only this block, so zone surfaces are still labelled.
            if (!inputs.MainSurface.IsNull)
            {
                if (inputs.Settings.SurfaceSlopeLabels)
                    gateway.AddSurfaceSlopeLabels(inputs.MainSurface, inputs.MainFeatureLines, inputs.Styles.SlopeLabel, ctx);
                // A single call covers both spot elevations and drainage, and both flags are
                // passed so the gateway can apply either or both.
                if (inputs.Settings.SurfaceElevationPoints || inputs.Settings.DrainageLabels)
                {
                    gateway.AddSpotElevationLabels(inputs.MainSurface, inputs.MainFeatureLines,
                        inputs.Styles.SpotLabel, inputs.Styles.Marker, inputs.Styles.DrainageMarker,
                        inputs.Settings.SurfaceElevationPoints, inputs.Settings.DrainageLabels, ctx);
                }
            }

            foreach (var (zoneSurface, zoneBoundaryRings) in inputs.ZonePairs)
            {
                if (inputs.Settings.SurfaceSlopeLabels)
                    gateway.AddSurfaceSlopeLabelsForZoneBoundary(zoneSurface, zoneBoundaryRings, inputs.Styles.SlopeLabel, ctx);
                if (inputs.Settings.SurfaceElevationPoints || inputs.Settings.DrainageLabels)
                {
                    gateway.AddSpotElevationLabelsForZoneBoundary(zoneSurface, zoneBoundaryRings,
                        inputs.Styles.SpotLabel, inputs.Styles.Marker, inputs.Styles.DrainageMarker,
                        inputs.Settings.SurfaceElevationPoints, inputs.Settings.DrainageLabels, ctx);
                }
            }
        }

        public sealed class Inputs
        {
            public SurfaceHandle MainSurface { get; }
            public IReadOnlyList<FeatureLineHandle> MainFeatureLines { get; }
            public IReadOnlyList<(SurfaceHandle Surface, IReadOnlyList<IReadOnlyList<ZonePoint>> BoundaryRings)> ZonePairs { get; }
            public StyleSet Styles { get; }
            public LabelSettings Settings { get; }

            public Inputs(
                SurfaceHandle mainSurface,
                IReadOnlyList<FeatureLineHandle> mainFeatureLines,
                IReadOnlyList<(SurfaceHandle, IReadOnlyList<IReadOnlyList<ZonePoint>>)> zonePairs,
                StyleSet styles, LabelSettings settings)
            {
                MainSurface = mainSurface;
                MainFeatureLines = mainFeatureLines;
                // A null list becomes empty, so ApplyLabels can read Count and loop without a null
                // test.
                ZonePairs = zonePairs ?? new List<(SurfaceHandle, IReadOnlyList<IReadOnlyList<ZonePoint>>)>();
                Styles = styles;
                Settings = settings;
            }

            public Inputs(
                SurfaceHandle mainSurface,
                IReadOnlyList<FeatureLineHandle> mainFeatureLines,
                SurfaceHandle? zoneSurface,
                IReadOnlyList<IReadOnlyList<ZonePoint>> zoneBoundaryRings,
                StyleSet styles, LabelSettings settings)
            {
                MainSurface = mainSurface;
                MainFeatureLines = mainFeatureLines;
                Styles = styles;
                Settings = settings;
                var list = new List<(SurfaceHandle, IReadOnlyList<IReadOnlyList<ZonePoint>>)>();
                // A null zone surface produces no pairs, and the rings are then ignored. Null
                // rings with a surface become an empty list.
                if (zoneSurface.HasValue)
                    list.Add((zoneSurface.Value, zoneBoundaryRings ?? new List<IReadOnlyList<ZonePoint>>()));
                ZonePairs = list;
            }
        }
    }
}
