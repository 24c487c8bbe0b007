// Stand-in for Autodesk.AutoCAD.Geometry.LineSegment3d (the host's API), written for this project.
namespace Autodesk.AutoCAD.Geometry
{
    // Parameter 0 at the start point, 1 at the end point.
    public class LineSegment3d : LinearEntity3d
    {
        public LineSegment3d(Point3d startPoint, Point3d endPoint)
        {
            Origin = startPoint;
            Span = endPoint - startPoint;
        }

        public double Length => Span.Length;
        public Point3d MidPoint => EvaluatePoint(0.5);

        public override Interval GetInterval() => new Interval(0, 1, 0);
    }
}
