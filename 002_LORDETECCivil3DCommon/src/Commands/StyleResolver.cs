/*
 * Gets a handle for each of the five configured styles from the gateway, then checks them in a
 * fixed order and stops at the first missing style that is needed. The surface style is always
 * required. The spot label and marker styles are required only with elevation points, the drainage
 * marker only with drainage labels, and the slope style only with slope labels. A failure logs one
 * message and returns an incomplete StyleSet that names that style; otherwise a complete set is
 * returned.
 */
namespace LORDETEC.Civil3D.Common.Commands
{
    public static class StyleResolver
    {
        public static StyleSet Resolve(ISurfaceGateway gateway, StyleNames names, LabelSettings settings, ISurfaceLogger log)
        {
            // All five EnsureStyle calls run before any check, so styles for disabled labels are
            // still ensured and their handles are kept in the set.
            var surfaceStyle = gateway.EnsureStyle(names.Surface, StyleKind.Surface);
            var spotStyle = gateway.EnsureStyle(names.SpotLabel, StyleKind.SpotElevationLabel);
            var markerStyle = gateway.EnsureStyle(names.Marker, StyleKind.SpotElevationMarker);
            var drainageMarkerStyle = gateway.EnsureStyle(names.DrainageMarker, StyleKind.DrainageElevationMarker);
            var slopeStyle = gateway.EnsureStyle(names.SlopeLabel, StyleKind.SlopeLabel);

            if (surfaceStyle.IsNull)
            {
                log.Info("\nSurface style '" + names.Surface + "' not found and could not be created.");
                return StyleSet.Incomplete(surfaceStyle, spotStyle, markerStyle, drainageMarkerStyle, slopeStyle,
                    new StyleResolveFailure(StyleKind.Surface, names.Surface));
            }

            // With elevation points off but drainage on, a null spot style passes here.
            // ApplyLabels then still passes that null handle to the spot elevation call.
            if (spotStyle.IsNull && settings.SurfaceElevationPoints)
            {
                log.Info("\nSpot Elevation Label style '" + names.SpotLabel + "' not found and could not be created.");
                return StyleSet.Incomplete(surfaceStyle, spotStyle, markerStyle, drainageMarkerStyle, slopeStyle,
                    new StyleResolveFailure(StyleKind.SpotElevationLabel, names.SpotLabel));
            }

            if (markerStyle.IsNull && settings.SurfaceElevationPoints)
            {
                log.Info("\nSpot Elevation Marker style '" + names.Marker + "' not found and could not be created.");
                return StyleSet.Incomplete(surfaceStyle, spotStyle, markerStyle, drainageMarkerStyle, slopeStyle,
                    new StyleResolveFailure(StyleKind.SpotElevationMarker, names.Marker));
            }

            if (drainageMarkerStyle.IsNull && settings.DrainageLabels)
            {
                log.Info("\nSpot Elevation Marker style '" + names.DrainageMarker+ "' not found and could not be created.");
                return StyleSet.Incomplete(surfaceStyle, spotStyle, markerStyle, drainageMarkerStyle, slopeStyle,
                    new StyleResolveFailure(StyleKind.DrainageElevationMarker, names.DrainageMarker));
            }

            if (slopeStyle.IsNull && settings.SurfaceSlopeLabels)
            {
                log.Info("\nSlope Label style '" + names.SlopeLabel + "' not found and could not be created.");
                return StyleSet.Incomplete(surfaceStyle, spotStyle, markerStyle, drainageMarkerStyle, slopeStyle,
                    new StyleResolveFailure(StyleKind.SlopeLabel, names.SlopeLabel));
            }

            // Reached only when every needed style resolved; handles for unneeded styles may still
            // be null.
            return StyleSet.Complete(surfaceStyle, spotStyle, markerStyle, drainageMarkerStyle, slopeStyle);
        }
    }
}
