/*
 * Carries event data for edge changes. EdgeEventArgs holds the edge and its original endpoints,
 * and EdgeModifiedEventArgs adds a modification label, the new endpoints and original/new
 * feature-line endpoints. GetCoordinateChangeInfo renders only the base start and end pairs as
 * text, so the feature-line points never appear in it.
 */
using LORDETEC.Civil3D.Common.Wrappers;
using System;

namespace LORDETEC.Civil3D.Common.Dtos
{
    public class EdgeEventArgs : EventArgs
    {
        #region Properties
        public EdgeWrapperBase Edge { get; set; }
        public Point3dWrapper OriginalStartPoint { get; set; }
        public Point3dWrapper OriginalEndPoint { get; set; }
        #endregion
    }

    public class EdgeModifiedEventArgs : EdgeEventArgs
    {
        #region Properties
        public string ModificationType { get; set; }
        public Point3dWrapper NewStartPoint { get; set; }
        public Point3dWrapper NewEndPoint { get; set; }

        // Additional properties for feature line points
        public Point3dWrapper FeatureLineOriginalStartPoint { get; set; }
        public Point3dWrapper FeatureLineOriginalEndPoint { get; set; }
        public Point3dWrapper FeatureLineNewStartPoint { get; set; }
        public Point3dWrapper FeatureLineNewEndPoint { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Gets a detailed description of the coordinate changes
        /// </summary>
        public string GetCoordinateChangeInfo()
        {
            // Each endpoint line is appended only when its original point is non-null. If the new
            // point is also present, the line shows "original → new"; otherwise it shows the
            // original alone. Coordinates use two decimals, so (1.234, 5, 0) becomes
            // "(1.23,5.00,0.00)". With both originals null, the result is just "Coordinates:".
            var changes = "Coordinates:";

            // Start point
            if (OriginalStartPoint != null && NewStartPoint != null)
            {
                changes += $"\nStart: ({OriginalStartPoint.X:F2},{OriginalStartPoint.Y:F2},{OriginalStartPoint.Z:F2}) → " +
                          $"({NewStartPoint.X:F2},{NewStartPoint.Y:F2},{NewStartPoint.Z:F2})";
            }
            else if (OriginalStartPoint != null)
            {
                changes += $"\nStart: ({OriginalStartPoint.X:F2},{OriginalStartPoint.Y:F2},{OriginalStartPoint.Z:F2})";
            }

            // End point
            if (OriginalEndPoint != null && NewEndPoint != null)
            {
                changes += $"\nEnd: ({OriginalEndPoint.X:F2},{OriginalEndPoint.Y:F2},{OriginalEndPoint.Z:F2}) → " +
                          $"({NewEndPoint.X:F2},{NewEndPoint.Y:F2},{NewEndPoint.Z:F2})";
            }
            else if (OriginalEndPoint != null)
            {
                changes += $"\nEnd: ({OriginalEndPoint.X:F2},{OriginalEndPoint.Y:F2},{OriginalEndPoint.Z:F2})";
            }

            return changes;
        }
        #endregion
    }


}
