/*
 * Immutable 2D point that JArrayRingSource produces for each parsed ring vertex.
 */
namespace LORDETEC.Civil3D.Common.Commands
{
    public readonly struct Point2dDto
    {
        public double X { get; }
        public double Y { get; }

        public Point2dDto(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
