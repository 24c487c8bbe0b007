namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Immutable 3D point used by the zone geometry logic; equal when X, Y and Z
    /// all match exactly.
    /// </summary>
    public class ZonePoint
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public ZonePoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ZonePoint;
            if (other == null) return false;
            // Equality is exact on all three coordinates. Two points that differ only in Z are
            // unequal, which decides whether a ring counts as closed.
            return X == other.X && Y == other.Y && Z == other.Z;
        }

        /// <summary>
        /// The hash is built from the same three values as Equals, keeping the two consistent for
        /// dictionary and set use.
        /// </summary>
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
    }
}
