namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// A circular arc in plan: centre, radius, the angle of its start and its signed sweep in
    /// radians (positive counter-clockwise, negative clockwise). Built by PlanArcMath.TryCreate.
    /// </summary>
    public readonly struct PlanArc
    {
        public PlanArc(double centerX, double centerY, double radius, double startAngle, double sweep)
        {
            CenterX = centerX;
            CenterY = centerY;
            Radius = radius;
            StartAngle = startAngle;
            Sweep = sweep;
        }

        public double CenterX { get; }
        public double CenterY { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double Sweep { get; }
        public bool IsCounterClockwise => Sweep > 0;
    }
}
