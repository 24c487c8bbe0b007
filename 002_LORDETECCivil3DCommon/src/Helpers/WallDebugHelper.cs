/*
 * Collects two kinds of wall records in static lists and writes their fields as debug lines
 * through GradingFeatureLinesLogger. The lists are shared by every caller and keep growing until
 * Clear is called. PrintWalls writes the zone walls first and then the segment models, using one
 * running counter across both lists. The Editor parameters are only checked for null in
 * PrintWalls; all output goes through the logger, not through the editor.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;


namespace LORDETEC.Civil3D.Common.Helpers
{
    internal static class WallDebugHelper
    {
        /// <summary>
        /// Static and without locking, so these lists carry the same contents across every command
        /// run in the process until Clear empties them.
        /// </summary>
        private static List<Common.Dtos.ZoneWall> zoneWalls = new List<Common.Dtos.ZoneWall>();
        private static List<Common.Dtos.WallSegmentModel> wallSegmentModels = new List<Common.Dtos.WallSegmentModel>();

        /// <summary>
        /// Call this before collecting a new set of walls; otherwise earlier runs' walls are
        /// printed again.
        /// </summary>
        public static void Clear()
        {
            zoneWalls.Clear();
            wallSegmentModels.Clear();
        }

        /// <summary>
        /// Null walls are dropped here, so the print loops never dereference a null entry.
        /// </summary>
        public static void AddZoneWall(Common.Dtos.ZoneWall wall)
        {
            if (wall != null)
                zoneWalls.Add(wall);
        }

        public static void AddWallSegment(Common.Dtos.WallSegmentModel wall)
        {
            if (wall != null)
                wallSegmentModels.Add(wall);
        }

        public static void PrintWalls(Editor ed)
        {
            if (ed == null)
                return;

            // The notice is logged only when both lists are empty; if either has items, the full
            // dump follows.
            if ((zoneWalls == null || zoneWalls.Count == 0) &&
                (wallSegmentModels == null || wallSegmentModels.Count == 0))
            {
                Common.Loggers.GradingFeatureLinesLogger.Debug(
                    "\nNo walls stored in WallDebugHelper.");
                return;
            }
            // A single counter numbers both lists, so after two zone walls the first segment model
            // is printed as "WallSegmentModel 3".
            int i = 1;

            foreach (var w in zoneWalls)
            {
                Common.Loggers.GradingFeatureLinesLogger.Debug("\n==================================================");
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nZone Wall {i++}");
                Common.Loggers.GradingFeatureLinesLogger.Debug("\n==================================================");

                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nZone ID: {w.ZoneId}");
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nType: {w.WallType}");
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nLocation: {w.WallLocation}");
                // The format "0.###" keeps up to three decimals without trailing zeros: 12.3456
                // prints as 12.346 and 5.0 prints as 5.
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nHeight: {w.WallHeight:0.###}");

                // When Metadata is null these values come out blank instead of throwing.
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nRequires Easement: " +
                    $"{w.Metadata?.RequiresEasement}");
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nAllowed: {w.Metadata?.Allowed}");

                // A wall without geometry prints only its header fields.
                if (w.Geometry != null)
                {
                    PrintPoints(ed, "Bottom Points", w.Geometry.BottomPoints);
                    PrintPoints(ed, "Top Points", w.Geometry.TopPoints);
                    PrintSegments(ed, w.Geometry.WallSegments);
                }
            }

            foreach (var w in wallSegmentModels)
            {
                Common.Loggers.GradingFeatureLinesLogger.Debug("\n==================================================");
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nWallSegmentModel {i++}");
                Common.Loggers.GradingFeatureLinesLogger.Debug("\n==================================================");

                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nType: {w.Type}");
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nLocation: {w.Location}");
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nHeight: {w.Height:0.###}");

                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nRequired: {w.Required}");
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nTop Wall: {w.TopWall:0.###}");
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nBottom Wall: {w.BottomWall:0.###}");

                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nStem Wall Allowed: {w.StemWallAllowed}");
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nRetaining Wall Side Allowed: {w.RetainingWallSideAllowed}");
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\nRetaining Wall Rear Allowed: {w.RetainingWallRearAllowed}");

                // Points here are indexed lists: index 0 is X and index 1 is Y, and Z is shown
                // only when a point has more than two values.
                if (w.Points != null && w.Points.Count > 0)
                {
                    Common.Loggers.GradingFeatureLinesLogger.Debug("\nWall Polygon Points:");

                    int pointIndex = 1;

                    foreach (var pt in w.Points)
                    {
                        Common.Loggers.GradingFeatureLinesLogger.Debug($"\n Point {pointIndex++}: " +
                            $"X={pt[0]:0.###}, Y={pt[1]:0.###}" +
                            (pt.Count > 2 ? $", Z={pt[2]:0.###}" : ""));
                    }
                }
            }
        }

        /// <summary>
        /// Null or empty lists print nothing, not even their label.
        /// </summary>
        private static void PrintPoints(Editor ed, string label, List<Common.Dtos.Point3D> points)
        {
            if (points == null || points.Count == 0)
                return;

            Common.Loggers.GradingFeatureLinesLogger.Debug($"\n{label}:");

            int i = 1;
            foreach (var p in points)
            {
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\n Point {i++}: X={p.X:0.###}, Y={p.Y:0.###}, Z={p.Z:0.###}");
            }
        }

        /// <summary>
        /// Segments are numbered from 1 and point numbering restarts at 1 in each segment, with one
        /// extra space of indent to show nesting.
        /// </summary>
        private static void PrintSegments(Editor ed, List<List<Common.Dtos.Point3D>> segments)
        {
            if (segments == null || segments.Count == 0)
                return;

            Common.Loggers.GradingFeatureLinesLogger.Debug($"\nWall Segments:");

            int i = 1;
            foreach (var segment in segments)
            {
                Common.Loggers.GradingFeatureLinesLogger.Debug($"\n Segment {i++}:");
                int j = 1;
                foreach (var p in segment)
                {
                    Common.Loggers.GradingFeatureLinesLogger.Debug($"\n  Point {j++}: X={p.X:0.###}, Y={p.Y:0.###}, Z={p.Z:0.###}");
                }
            }
        }
    }
}
