using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using LORDETEC.Civil3D.Common.Theme;
using Color = System.Drawing.Color;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Converts between System.Drawing bitmaps and frozen WPF images, and prepares ribbon icons at
    /// fixed square sizes.
    /// </summary>
    public class ImageServices
    {
        public const int RibbonSmallIconPixels = 16;
        public const int RibbonLargeIconPixels = 32;

        /// <summary>
        /// Converts a System.Drawing.Bitmap to a Windows Media BitmapImage
        /// This method is commonly used when loading images for UI elements like PaletteSet icons
        /// </summary>
        /// <param name="image">The Bitmap image to convert</param>
        /// <returns>A BitmapImage that can be used in WPF controls</returns>
        public static BitmapImage GetBitmap(Bitmap image)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // Save the Bitmap to the MemoryStream in PNG format
                image.Save(memory, ImageFormat.Png);

                // Reset the stream position to the beginning
                memory.Position = 0;

                // Create a new BitmapImage from the MemoryStream
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the image stays valid after
                // the using block disposes the MemoryStream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = memory;
                bitmapImage.EndInit();

                // Freeze the BitmapImage to make it cross-thread accessible
                bitmapImage.Freeze();

                // Returning inside the using is fine because the pixels were already copied at
                // EndInit.
                return bitmapImage;
            }
        }

        /// <summary>
        /// Loads a PNG icon from disk, adjusts colors for the supplied theme,
        /// and returns a WPF bitmap resized to the requested square size.
        /// </summary>
        public static BitmapImage LoadIcon(string iconPath, CivilThemeVariant theme, int targetSize)
        {
            // A missing or blank path yields null rather than an exception, so callers must handle
            // a null icon.
            if (string.IsNullOrWhiteSpace(iconPath) || !File.Exists(iconPath))
            {
                return null;
            }

            // Zero or negative sizes fall back to the small ribbon size of 16 pixels.
            if (targetSize <= 0)
            {
                targetSize = RibbonSmallIconPixels;
            }

            try
            {
                // Each intermediate bitmap is disposed here, so only the returned WPF copy
                // survives.
                using (Bitmap source = new Bitmap(iconPath))
                using (Bitmap themed = IconThemeUtilities.CreateIconForTheme(source, theme))
                using (Bitmap resized = ResizeToSquare(themed, targetSize))
                {
                    return GetBitmap(resized);
                }
            }
            catch (Exception)
            {
                // Any failure to read, theme or resize the file yields null as well.
                return null;
            }
        }

        private static Bitmap ResizeToSquare(Bitmap source, int size)
        {
            // The copy is still returned so the caller can always dispose the result without
            // touching the source.
            if (source.Width == size && source.Height == size)
            {
                return new Bitmap(source);
            }

            var destination = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(destination))
            {
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.SmoothingMode = SmoothingMode.HighQuality;

                // Clearing to transparent keeps the corners clear where the source has alpha,
                // instead of starting from black.
                g.Clear(Color.Transparent);
                // Non-square sources are stretched to fill the square; the aspect ratio is not
                // preserved.
                g.DrawImage(source, new Rectangle(0, 0, size, size));
            }

            return destination;
        }
    }
}
