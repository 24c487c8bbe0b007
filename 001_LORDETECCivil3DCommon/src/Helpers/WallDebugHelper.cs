/*
 * Gathers zone walls and wall segment models in two static lists and writes their details to the
 * debug log. Callers add walls with AddZoneWall and AddWallSegment, then call PrintWalls. The
 * lists live for the whole process and keep growing until Clear is called. One running counter
 * numbers entries across both lists: with two zone walls and one segment model, the headings read
 * "Zone Wall 1", "Zone Wall 2" and "WallSegmentModel 3". Points and segments print through the two
 * private helpers, at up to three decimals.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Helpers
{
    internal static class WallDebugHelper
    {
        /// <summary>
        /// Keeps entries from every AddZoneWall call since the last Clear; null walls are never
        /// stored.
        /// </summary>
        private static List<ZoneWall> zoneWalls =
            new List<ZoneWall>();

        private static List<WallSegmentModel> wallSegmentModels =
            new List<WallSegmentModel>();

        /// <summary>
        /// Call this between runs, or PrintWalls also prints the walls left over from earlier runs.
        /// </summary>
        public static void Clear()
        {
            zoneWalls.Clear();
            wallSegmentModels.Clear();
        }

        /// <summary>
        /// A null wall is skipped silently instead of throwing.
        /// </summary>
        public static void AddZoneWall(ZoneWall wall)
        {
            if (wall != null)
                zoneWalls.Add(wall);
        }

        public static void AddWallSegment(WallSegmentModel wall)
        {
            if (wall != null)
                wallSegmentModels.Add(wall);
        }

        /// <summary>
        /// With a null editor, this returns before anything is logged, even the "no walls" message.
        /// </summary>
        public static void PrintWalls(Editor ed)
        {
            if (ed == null)
                return;

            // The "no walls" message appears only when both lists are empty; if either list has
            // entries, printing goes ahead.
            if (
                (zoneWalls == null ||
                 zoneWalls.Count == 0) &&
                (wallSegmentModels == null ||
                 wallSegmentModels.Count == 0))
            {
                GradingFeatureLinesLogger.Debug(
                    "\nNo walls stored in WallDebugHelper.");

                return;
            }

            // Not reset between the two loops, so segment-model numbering continues after the last
            // zone wall.
            int i = 1;

            foreach (ZoneWall wall in zoneWalls)
            {
                GradingFeatureLinesLogger.Debug(
                    "\n==================================================");

                GradingFeatureLinesLogger.Debug(
                    $"\nZone Wall {i++}");

                GradingFeatureLinesLogger.Debug(
                    "\n==================================================");

                GradingFeatureLinesLogger.Debug(
                    $"\nZone ID: {wall.ZoneId}");

                GradingFeatureLinesLogger.Debug(
                    "\nType: " +
                    wall.WallType);

                GradingFeatureLinesLogger.Debug(
                    "\nLocation: " +
                    wall.WallLocation);

                // The format "0.###" gives at most three decimals and drops trailing zeros: 2.5
                // prints as "2.5" and 2.34567 as "2.346".
                GradingFeatureLinesLogger.Debug(
                    $"\nHeight: {wall.WallHeight:0.###}");

                // When Metadata is null, the conditional access yields null, which prints as
                // nothing after the colon.
                GradingFeatureLinesLogger.Debug(
                    $"\nRequires Easement: {wall.Metadata?.RequiresEasement}");

                GradingFeatureLinesLogger.Debug(
                    $"\nAllowed: {wall.Metadata?.Allowed}");

                // Without geometry, only the summary fields are printed for this wall, with no
                // points or segments.
                if (wall.Geometry != null)
                {
                    PrintPoints(
                        ed,
                        "Bottom Points",
                        wall.Geometry.BottomPoints);

                    PrintPoints(
                        ed,
                        "Top Points",
                        wall.Geometry.TopPoints);

                    PrintSegments(
                        ed,
                        wall.Geometry.WallSegments);
                }
            }

            foreach (
                WallSegmentModel wall in wallSegmentModels)
            {
                GradingFeatureLinesLogger.Debug(
                    "\n==================================================");

                GradingFeatureLinesLogger.Debug(
                    $"\nWallSegmentModel {i++}");

                GradingFeatureLinesLogger.Debug(
                    "\n==================================================");

                GradingFeatureLinesLogger.Debug(
                    "\nType: " +
                    wall.Type);

                GradingFeatureLinesLogger.Debug(
                    "\nLocation: " +
                    wall.Location);

                GradingFeatureLinesLogger.Debug(
                    $"\nHeight: {wall.Height:0.###}");

                GradingFeatureLinesLogger.Debug(
                    $"\nRequired: {wall.Required}");

                GradingFeatureLinesLogger.Debug(
                    $"\nTop Wall: {wall.TopWall:0.###}");

                GradingFeatureLinesLogger.Debug(
                    $"\nBottom Wall: {wall.BottomWall:0.###}");

                GradingFeatureLinesLogger.Debug(
                    $"\nStem Wall Allowed: {wall.StemWallAllowed}");

                GradingFeatureLinesLogger.Debug(
                    $"\nRetaining Wall Side Allowed: {wall.RetainingWallSideAllowed}");

                GradingFeatureLinesLogger.Debug(
                    $"\nRetaining Wall Rear Allowed: {wall.RetainingWallRearAllowed}");

                // Each point is a list of coordinates, not a Point3D, so it is formatted here
                // instead of through PrintPoints.
                if (
                    wall.Points != null &&
                    wall.Points.Count > 0
                )
                {
                    GradingFeatureLinesLogger.Debug(
                        "\nWall Polygon Points:");

                    int p = 1;

                    foreach (
                        List<double> point in wall.Points
                    )
                    {
                        // X and Y come from the first two entries, and Z is appended only when a
                        // third exists: [1, 2] prints "X=1, Y=2", and [1, 2, 3.5] adds ", Z=3.5".
                        GradingFeatureLinesLogger.Debug(
                            $"\n Point {p++}: " +
                            $"X={point[0]:0.###}, " +
                            $"Y={point[1]:0.###}" +
                            (point.Count > 2
                                ? $", Z={point[2]:0.###}"
                                : ""
                            )
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Prints one labelled block of points, numbered from 1 on each call.
        /// </summary>
        private static void PrintPoints(
            Editor ed,
            string label,
            List<Point3D> points)
        {
            // An empty or null list logs nothing, not even the label line.
            if (points == null || points.Count == 0)
                return;

            GradingFeatureLinesLogger.Debug(
                "\n" + label + ":"
            );

            int i = 1;

            foreach (Point3D p in points)
            {
                GradingFeatureLinesLogger.Debug(
                    $"\n Point {i++}: " +
                    $"X={p.X:0.###}, " +
                    $"Y={p.Y:0.###}, " +
                    $"Z={p.Z:0.###}"
                );
            }
        }

        /// <summary>
        /// Prints each segment as its own numbered group of points.
        /// </summary>
        private static void PrintSegments(
            Editor ed,
            List<List<Point3D>> segments)
        {
            if (segments == null || segments.Count == 0)
                return;

            GradingFeatureLinesLogger.Debug(
                "\nWall Segments:"
            );

            int s = 1;

            foreach (List<Point3D> segment in segments)
            {
                GradingFeatureLinesLogger.Debug(
                    $"\n Segment {s++}:"
                );

                // Point numbering restarts at 1 for each segment, while segment numbering runs
                // across the whole wall.
                int p = 1;

                foreach (Point3D point in segment)
                {
                    GradingFeatureLinesLogger.Debug(
                        $"\n  Point {p++}: " +
                        $"X={point.X:0.###}, " +
                        $"Y={point.Y:0.###}, " +
                        $"Z={point.Z:0.###}"
                    );
                }
            }
        }
    }
}
