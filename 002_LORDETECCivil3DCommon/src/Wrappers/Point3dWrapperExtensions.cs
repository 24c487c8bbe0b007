using Autodesk.AutoCAD.Geometry;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Converts the host's points into wrappers where callers write it as a method of the point.
    /// </summary>
    public static class Point3dWrapperExtensions
    {
        public static Point3dWrapper ToPoint3dWrapper(this Point3d point)
        {
            return Point3dWrapper.ToPoint3dWrapper(point);
        }
    }
}
