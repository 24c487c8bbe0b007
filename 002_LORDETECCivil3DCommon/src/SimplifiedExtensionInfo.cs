/*
 * Holds a flat copy of an ExtensionInfo in which the intersection object, ObjectId and edge
 * wrapper are replaced by a point, a handle string and an edge handle string. FromExtensionInfo
 * returns null for null input and otherwise fills every property.
 */
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common
{
    public class SimplifiedExtensionInfo
    {
        public Point3dWrapper ClosestIntersection { get; set; }
        public double ClosestIntersectionElevation { get; set; }
        public string ClosestIntersectionObjectIdHandle { get; set; } = string.Empty;
        public string ClosestIntersectionEdgeHandle { get; set; } = string.Empty;
        public double ClosestDistance { get; set; }
        public bool IsNaked { get; set; }
        public bool IsValid { get; set; }
        public string ElevationName { get; set; } = string.Empty;
        public PointType PointType { get; set; }
        public ActionResultType ExtensionResultType { get; set; }
        public double AverageExtension { get; set; }

        public static SimplifiedExtensionInfo FromExtensionInfo(ExtensionInfo info)
        {
            if (info == null) return null;

            // Missing parts get fallbacks. No intersection gives a null point and elevation 0. An
            // invalid or null ObjectId, or a missing edge handle, gives an empty string, and a
            // null ElevationName becomes empty. The string properties are therefore never null in
            // the result.
            return new SimplifiedExtensionInfo
            {
                ClosestIntersection = info.ClosestIntersection?.OriginalPosition,
                ClosestIntersectionElevation = info.ClosestIntersection?.Elevation ?? 0.00,
                ClosestIntersectionObjectIdHandle = info.ClosestIntersectionObjectId.IsValid && !info.ClosestIntersectionObjectId.IsNull ? info.ClosestIntersectionObjectId.Handle.ToString() : string.Empty,
                ClosestIntersectionEdgeHandle = info.ClosestIntersectionEdgeWrapper?.HandleId != null ? info.ClosestIntersectionEdgeWrapper.HandleId : string.Empty,
                ClosestDistance = info.ClosestDistance,
                IsNaked = info.IsNaked,
                IsValid = info.IsValid,
                ElevationName = info.ElevationName != null ? info.ElevationName : string.Empty,
                PointType = info.PointType,
                ExtensionResultType = info.ExtensionResultType,
                AverageExtension = info.AverageExtension
            };
        }
    }
}
