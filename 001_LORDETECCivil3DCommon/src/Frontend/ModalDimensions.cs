/*
 * Gives window sizes for hosted routes. A route string is trimmed and lower-cased, matched against
 * known names, and mapped to a preferred width and height plus minimums.
 */
namespace LORDETEC.Civil3D.Common.Frontend
{
    public class ModalDimensions
    {
        /// <summary>
        /// Minimums default to 300 by 400 when a caller passes only width and height.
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

    public static class HostedRouteDimensions
    {
        public static ModalDimensions ForRoute(string route)
        {
            // Null becomes empty, so " Login " and "login" both match the login case, and null or
            // empty falls to the default.
            switch ((route ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "account":
                case "account/testing-files":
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
}
