namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>CAD-only user pick for the local benchmark surface. HTTP callers send
    /// <see cref="LORDETEC.Civil3D.Common.Types.MetadataKeys.ExistingElevationSurfaceByLayer"/> metadata instead.</summary>
    public sealed class ExistingElevationSurfaceSelection
    {
        /// <summary>
        /// Both values are nullable; a pick with no handle leaves nothing to resolve the surface
        /// by.
        /// </summary>
        public string? SurfaceName { get; set; }
        public string? SurfaceHandleId { get; set; }
    }
}
