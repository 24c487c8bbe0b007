namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Plain 3D coordinate triple, the companion of <see cref="Point2dDto"/>, with no units implied.
    /// </summary>
    public readonly struct Point3dDto
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Point3dDto(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
