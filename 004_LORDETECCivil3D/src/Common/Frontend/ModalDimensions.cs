/*
 * Maps a hosted page route to its window size and minimum size. The route is trimmed and
 * lower-cased first, so null, blank and unknown routes all fall to the default, which has the same
 * sizes as bug-report.
 */
using System;

namespace LORDETEC.Civil3D.Common.Frontend
{
    public static class HostedRouteDimensions
    {
        public static ModalDimensions ForRoute(string route)
        {
            switch ((route ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "account":
                case "account/testing-files":
                    // The account chrome needs more horizontal room than the
                    // device-flow pages, but should not consume the whole monitor.
                    return new ModalDimensions(1280, 840, 900, 600);
                case "login":
                    return new ModalDimensions(480, 640, 400, 500);
                case "bug-report":
                    return new ModalDimensions(531, 840, 400, 600);
                default:
                    return new ModalDimensions(531, 840, 400, 600);
            }
        }
    }

    public class ModalDimensions
    {
        /// <summary>
        /// Minimums default to 300 by 400 when a caller gives only width and height; all four
        /// values stay settable after construction.
        /// </summary>
        public ModalDimensions(int width, int height, int minWidth = 300, int minHeight = 400)
        {
            Width = width;
            Height = height;
            MinWidth = minWidth;
            MinHeight = minHeight;
        }

        public int Width { get; set; }
        public int Height { get; set; }
        public int MinWidth { get; set; }
        public int MinHeight { get; set; }
    }
}
