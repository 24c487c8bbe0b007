namespace LORDETEC.Civil3D.Common.Types
{
    /// <summary>
    /// Zero means no extension; which end gets extended is set by the other values.
    /// </summary>
    public enum CurveExtensionType
    {
        /// <summary>
        /// No extension is needed.
        /// </summary>
        None = 0,

        /// <summary>
        /// Extend the start point of the curve.
        /// </summary>
        ExtendStart,

        /// <summary>
        /// Extend the end point of the curve.
        /// </summary>
        ExtendEnd
    }
}
