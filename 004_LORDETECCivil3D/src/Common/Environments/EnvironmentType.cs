namespace LORDETEC.Civil3D.Common.Environments;

/// <summary>
/// Deployment environment selector.
/// </summary>
public enum EnvironmentType
{
    /// <summary>
    /// Development is the first member, so it is also the default value of an uninitialised field.
    /// </summary>
    Development,
    Staging,
    Production
}
