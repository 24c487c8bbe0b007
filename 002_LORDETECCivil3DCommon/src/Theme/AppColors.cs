/*
 * Holds the application's colour palette as System.Drawing colours, plus extension methods that
 * convert between GDI+ and WPF colour types. Every property builds a fresh Color on each read. The
 * ProgressBar group reuses the brand colours instead of defining its own.
 */
using System.Drawing;

namespace LORDETEC.Civil3D.Common.Theme
{
    public static class AppColors
    {
        public static class ProgressBar
        {
            public static Color Channel => Accent;
            public static Color Slider => Primary;
            /// <summary>
            /// This maps to Secondary (dark grey), which is not the top-level Background colour.
            /// </summary>
            public static Color Background => Secondary;
        }

        public static Color Primary => Color.FromArgb(255, 249, 65, 0);
        public static Color Secondary => Color.FromArgb(255, 38, 38, 38);
        public static Color Accent => Color.FromArgb(255, 115, 115, 115);

        /// <summary>
        /// The three-argument FromArgb sets alpha to 255, so these colours are just as opaque as
        /// the explicit four-argument ones above.
        /// </summary>
        public static Color Success => Color.FromArgb(92, 184, 92);
        public static Color Warning => Color.FromArgb(240, 173, 78);
        public static Color Error => Color.FromArgb(217, 83, 79);
        public static Color Info => Color.FromArgb(91, 192, 222);

        public static Color Background => Color.FromArgb(250, 250, 250);
        public static Color Surface => Color.FromArgb(255, 255, 255);
        public static Color Border => Color.FromArgb(224, 224, 224);

        public static Color TextPrimary => Color.FromArgb(33, 33, 33);
        public static Color TextSecondary => Color.FromArgb(117, 117, 117);
        public static Color TextDisabled => Color.FromArgb(189, 189, 189);

        /// <summary>
        /// All four channels are copied, so alpha survives. A round trip through ToDrawingColor
        /// returns the same ARGB values.
        /// </summary>
        public static System.Windows.Media.Color ToMediaColor(this Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static Color ToDrawingColor(this System.Windows.Media.Color color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
