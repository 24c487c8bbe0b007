/*
 * Stores a 3D point as X, Y and Z properties backed by public fields excluded from JSON. Origin
 * creates a new wrapper from those fields on each access, so it always reflects the current
 * values. Points convert to and from AutoCAD Point3d, and can be reduced to a 2D wrapper by
 * dropping Z.
 */
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Wrappers;

public class Point3dWrapper : IDisposable
{
    [JsonIgnore]
    public double _x;

    [JsonIgnore]
    public double _y;

    [JsonIgnore]
    public double _z;

    /// <summary>
    /// Each read constructs a fresh copy, so changing Origin's coordinates never alters this
    /// instance.
    /// </summary>
    private Point3dWrapper _origin => new Point3dWrapper(_x, _y, _z);

    public double X { get => _x; set => _x = value; }
    public double Y { get => _y; set => _y = value; }
    public double Z { get => _z; set => _z = value; }

    [JsonIgnore]
    public Point3dWrapper Origin => _origin;
    /// <summary>
    /// There is no parameterless constructor, so JSON deserialization uses this one.
    /// </summary>
    [JsonConstructor]
    public Point3dWrapper(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public Point3d GetAutocadPoint3d()
    {
        return new Point3d(X, Y, Z);
    }

    public Point2dWrapper Convert2d()
    {
        // Z is dropped, e.g. (1, 2, 3) gives a 2D wrapper at (1, 2).
        return new Point2dWrapper(Origin.X, Origin.Y);
    }

    public static Point3dWrapper ToPoint3dWrapper(Point3d point)
    {
        return new Point3dWrapper(point.X, point.Y, point.Z);
    }

    public override string ToString()
    {
        // Rounded to three decimals, e.g. X = 1.23456 prints as 1.235.
        return $"({X:F3}, {Y:F3}, {Z:F3})";
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
