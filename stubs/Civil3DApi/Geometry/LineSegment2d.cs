// Stand-in for Autodesk.AutoCAD.Geometry.LineSegment2d (the host's API), written for this project.
namespace Autodesk.AutoCAD.Geometry
{
    // Parameter 0 at the start point, 1 at the end point.
    public class LineSegment2d : LinearEntity2d
    {
        public LineSegment2d(Point2d startPoint, Point2d endPoint)
        {
            Origin = startPoint;
            Span = endPoint - startPoint;
        }

        public LineSegment2d(Point2d point, Vector2d vector)
        {
            Origin = point;
            Span = vector;
        }

        public double Length => Span.Length;
        public Point2d MidPoint => EvaluatePoint(0.5);

        public override Interval GetInterval() => new Interval(0, 1, 0);
    }
}
