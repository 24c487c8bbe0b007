namespace LORDETEC.Civil3D.Common.Theme
{
    /// <summary>
    /// The theme variant the embedded web UI is shown in.
    /// </summary>
    public enum CivilThemeVariant
    {
        /// <summary>
        /// Passed to the embedded web UI to choose its theme.
        /// </summary>
        Dark,
        Light,
    }
}
