// Stand-in for Autodesk.AutoCAD.Geometry.Interval (the host's API), written for this project.
namespace Autodesk.AutoCAD.Geometry
{
    public class Interval
    {
        public Interval(double lowerBound, double upperBound, double tolerance)
        {
            LowerBound = lowerBound;
            UpperBound = upperBound;
            Tolerance = tolerance;
        }

        public double LowerBound { get; }
        public double UpperBound { get; }
        public double Tolerance { get; }
        public double Length => UpperBound - LowerBound;

        public bool Contains(double value) => value >= LowerBound - Tolerance && value <= UpperBound + Tolerance;
    }
}
