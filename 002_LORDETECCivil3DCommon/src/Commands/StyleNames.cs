/*
 * Holds the five style names that StyleResolver ensures, one per style kind. The constructor
 * rejects any null name, so later code can use each name, for example in log messages, without
 * checking it.
 */
using System;

namespace LORDETEC.Civil3D.Common.Commands
{
    public sealed class StyleNames
    {
        public string Surface { get; }
        public string SpotLabel { get; }
        public string Marker { get; }
        public string DrainageMarker { get; }
        public string SlopeLabel { get; }

        public StyleNames(string surface, string spotLabel, string marker, string drainageMarker, string slopeLabel)
        {
            Surface = surface ?? throw new ArgumentNullException(nameof(surface));
            SpotLabel = spotLabel ?? throw new ArgumentNullException(nameof(spotLabel));
            Marker = marker ?? throw new ArgumentNullException(nameof(marker));
            DrainageMarker = drainageMarker ?? throw new ArgumentNullException(nameof(drainageMarker));
            SlopeLabel = slopeLabel ?? throw new ArgumentNullException(nameof(slopeLabel));
        }

        /// <summary>
        /// Shared default set, built once when the class is first used. Each name is non-null, so
        /// it passes the constructor's checks.
        /// </summary>
        public static StyleNames Defaults { get; } = new(
            "lordetec_Surface_Style",
            "lordetec_Spot_Style",
            "lordetec_Marker_Style",
            "lordetec_Drainage_Marker_Style",
            "lordetec_Slope_Style");
    }
}
