using Autodesk.AutoCAD.Geometry;

namespace LORDETEC.Civil3D.Common.Wrappers;

/// <summary>
/// Wraps a host point the way <see cref="Point3dWrapper.ToPoint3dWrapper(Point3d)"/> does, called on the point.
/// </summary>
public static class Point3dWrapperExtensions
{
    public static Point3dWrapper ToPoint3dWrapper(this Point3d point)
    {
        return Point3dWrapper.ToPoint3dWrapper(point);
    }
}
