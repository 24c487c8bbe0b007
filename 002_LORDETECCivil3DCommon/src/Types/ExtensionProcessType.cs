namespace LORDETEC.Civil3D.Common.Types
{
    /// <summary>
    /// Extension processing steps; the order listed matches gather, average, then extend.
    /// </summary>
    public enum ExtensionProcessType
    {
        /// <summary>
        /// Represents collecting extension data from 3D features.
        /// </summary>
        GatherExtensionData3d,

        /// <summary>
        /// Represents collecting extension data from 2D features.
        /// </summary>
        GatherExtensionData2d,

        /// <summary>
        /// Represents computing average extension data.
        /// </summary>
        ComputeExtensionAverage,

        /// <summary>
        /// Represents extending curves and retrieving elevation data.
        /// </summary>
        ExtendAndGetElevation
    }
}
