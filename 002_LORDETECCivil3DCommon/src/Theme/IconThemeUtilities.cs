/*
 * Produces theme-matched copies of icon bitmaps. For the dark theme the copy is unchanged. For the
 * light theme each pixel is re-tinted to a dark grey scaled by its brightness, keeping its alpha.
 * The result is always a new bitmap that the caller owns and must dispose; the source is left as
 * it was.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace LORDETEC.Civil3D.Common.Theme
{
    internal static class IconThemeUtilities
    {
        private static readonly Color LightThemeForeground = Color.FromArgb(0x33, 0x33, 0x33);

        public static Bitmap CreateIconForTheme(Bitmap source, CivilThemeVariant theme)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            return theme == CivilThemeVariant.Dark
                ? new Bitmap(source)
                : RecolorForLightTheme(source);
        }

        private static Bitmap RecolorForLightTheme(Bitmap source)
        {
            var width = source.Width;
            var height = source.Height;
            // 32bpp ARGB is used so that each source pixel's alpha can be written unchanged.
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    var pixel = source.GetPixel(x, y);
                    // Fully transparent pixels are written as transparent black, which drops
                    // whatever colour they stored.
                    if (pixel.A == 0)
                    {
                        bitmap.SetPixel(x, y, Color.FromArgb(0, 0, 0, 0));
                        continue;
                    }

                    // This is the unweighted mean of R, G and B, in the range 0 to 1. White maps
                    // to 1 and becomes (51,51,51); a grey of 128 maps to about 0.502 and becomes
                    // about 26 per channel; black stays black.
                    var luminance = (pixel.R + pixel.G + pixel.B) / (3f * 255f);
                    var r = ClampToByte(LightThemeForeground.R * luminance);
                    var g = ClampToByte(LightThemeForeground.G * luminance);
                    var b = ClampToByte(LightThemeForeground.B * luminance);

                    bitmap.SetPixel(x, y, Color.FromArgb(pixel.A, r, g, b));
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Because the luminance is at most 1 and the foreground channels are at most 255, values
        /// already fall within 0 to 255. Math.Round rounds midpoints to the nearest even number.
        /// </summary>
        private static int ClampToByte(float value)
        {
            if (value < 0f)
            {
                return 0;
            }

            if (value > 255f)
            {
                return 255;
            }

            return (int)Math.Round(value);
        }
    }
}
