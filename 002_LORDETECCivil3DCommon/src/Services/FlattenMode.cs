namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// How elevations are treated when geometry is flattened.
    /// </summary>
    public enum FlattenMode
    {
        /// <summary>
        /// Keep elevations, rewrite the entity itself, or zero the elevation on a copy.
        /// </summary>
        PreserveElevation,
        RewriteEntity,
        ZeroCopiedElevation,
    }
}
