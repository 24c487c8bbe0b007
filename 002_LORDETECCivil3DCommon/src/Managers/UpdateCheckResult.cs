namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// What one update check found. LatestVersion is null when the check failed.
    /// </summary>
    public sealed class UpdateCheckResult
    {
        public UpdateCheckResult(bool updateAvailable, string latestVersion)
        {
            UpdateAvailable = updateAvailable;
            LatestVersion = latestVersion;
        }

        public bool UpdateAvailable { get; }
        public string LatestVersion { get; }
    }
}
