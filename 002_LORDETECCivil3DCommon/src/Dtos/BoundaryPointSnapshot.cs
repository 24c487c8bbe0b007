namespace LORDETEC.Civil3D.Common.Dtos
{
    /// <summary>
    /// Serializable point of a surface grading boundary polyline.
    /// </summary>
    public sealed class BoundaryPointSnapshot
    {
        /// <summary>
        /// Plain coordinates with no units or transform applied; the consumer decides their
        /// meaning.
        /// </summary>
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }
    }
}
