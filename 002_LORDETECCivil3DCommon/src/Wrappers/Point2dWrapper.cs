/*
 * Holds a 2D point as serializable X and Y plus a cached AutoCAD Point2d that is excluded from
 * JSON. X and Y can be changed later without updating the cache; Origin then reports the old point
 * until GetAutocadPoint2d rebuilds it from X and Y.
 */
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Wrappers;

public class Point2dWrapper
{
    public double X { get; set; }
    public double Y { get; set; }
    
    private Point2d _origin;
    [JsonIgnore]
    public Point2d Origin { 
        get => _origin;
        private set => _origin = value;
    }

    public Point2dWrapper()
    {
        X = Y = 0;
        _origin = new Point2d(0, 0);
    }

    /// <summary>
    /// JSON deserialization goes through this constructor, so Origin matches the stored X and Y.
    /// </summary>
    [JsonConstructor]
    public Point2dWrapper(double x, double y)
    {
        X = x;
        Y = y;
        Origin = new Point2d(x, y);
    }

    public Point2dWrapper(Point2d origin)
    {
        X = origin.X;
        Y = origin.Y;
        Origin = origin;
    }

    public Point2d GetAutocadPoint2d()
    {
        // Example: after setting X from 1 to 5, Origin still reads (1, y) until this call
        // refreshes it to (5, y).
        _origin =  new Point2d(X, Y);
        return _origin;
    }
}
