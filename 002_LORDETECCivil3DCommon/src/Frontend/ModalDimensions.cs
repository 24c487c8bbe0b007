/*
 * Supplies window sizes for a hosted web view. ModalDimensions holds a width, a height and the
 * minimum width and height, and HostedRouteDimensions picks a preset for each route string.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.ApplicationServices;

namespace LORDETEC.Civil3D.Common.Frontend
{
    public class ModalDimensions
    {
        /// <summary>
        /// The minimums fall back to 300 by 400 when the caller gives only width and height.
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

    /// <summary>
    /// Per-route default dimensions for the hosted web window,
    /// so each route (form, login, account) gets a layout sized to its content.
    /// </summary>
    public static class HostedRouteDimensions
    {
        public static ModalDimensions ForRoute(string route)
        {
            // The route is matched after null becomes empty, trimming and lower-casing, so " Login
            // " selects the 480x640 preset. Any unmatched route, including null or empty, gets the
            // same 531x840 size with a 400x600 minimum as "bug-report".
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
