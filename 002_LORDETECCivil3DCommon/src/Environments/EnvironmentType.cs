namespace LORDETEC.Civil3D.Common.Environments
{
    /// <summary>
    /// Defines the execution environments for the plugin.
    /// </summary>
    public enum EnvironmentType
    {
        /// <summary>Treats the development environment.</summary>
        Development,

        /// <summary>Treats the Staging environment.</summary>
        Staging,

        /// <summary>Treats the Production environment.</summary>
        Production
    }
}
