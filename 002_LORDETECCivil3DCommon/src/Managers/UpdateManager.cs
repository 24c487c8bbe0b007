using System;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Environments;

namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// Singleton UpdateManager that integrates core update logic with CAD-specific components
    /// </summary>
    public class UpdateManager
    {
        /// <summary>
        /// Eagerly created on type initialization; the constructor resolves the environment then,
        /// so the base URL reflects the environment type at first access and is not recomputed
        /// later.
        /// </summary>
        private static readonly UpdateManager _instance = new UpdateManager();
        public static UpdateManager Instance => _instance;

        private readonly UpdateManagerCore _core;

        /// <summary>
        /// Raised before the UI moves to the browser download flow.
        /// </summary>
        public event Action DownloadStarted
        {
            // Handlers are stored on the core, so subscribing here is the same as subscribing to
            // the core's event.
            add => _core.DownloadStarted += value;
            remove => _core.DownloadStarted -= value;
        }

        /// <summary>
        /// Raised when the update flow ends without installing: either the user
        /// cancelled the browser prompt or the artifact download failed. Lets the
        /// update banner re-show the Install button so the flow isn't stranded.
        /// </summary>
        public event Action OnDownloadEndedOrCancelled
        {
            add => _core.OnDownloadEndedOrCancelled += value;
            remove => _core.OnDownloadEndedOrCancelled -= value;
        }

        private UpdateManager()
        {
            var baseUrl = GetBaseUrlForEnvironment();
            _core = new UpdateManagerCore(
                new HttpClientDownloader(),
                new CadUpdateUI(),
                CadProcessLauncherFactory.Create(),
                new UpdateLoggerAdapter(),
                baseUrl,
                DesktopHostPaths.GetUpdateDownloadsDirectoryPath(),
                null);

            UpdateLogger.Instance.LogMessage($"UpdateManager initialized with base URL: {baseUrl}");

            // Clean up old logs on initialization
            System.Threading.Tasks.Task.Run(() => UpdateLogger.Instance.CleanupOldLogs());
        }

        /// <summary>
        /// Checks for updates using the environment's current version and update channel.
        /// </summary>
        /// <param name="silent">If true, suppresses UI dialogs and returns the result silently</param>
        /// <returns>Tuple containing success status and latest version if available</returns>
        public async System.Threading.Tasks.Task<(bool success, string latestVersion)> CheckForUpdatesAsync(bool silent = false)
        {
            var channel = GetChannelFromEnvironment();
            var currentVersion = EnvironmentManager.Instance.Version;

            var result = await _core.CheckForUpdatesAsync(channel, currentVersion, silent);
            // Only the availability flag and version are exposed; the full details stay reachable
            // through LatestUpdateInfo.
            return (result.UpdateAvailable, result.LatestVersion);
        }

        /// <summary>
        /// Gets information about the latest available update if one exists.
        /// </summary>
        public UpdateInfo? LatestUpdateInfo => _core.LatestUpdateInfo;

        /// <summary>
        /// Downloads and prepares the latest known update, then installs it.
        /// Returns NoUpdateIdentity when no update is known, or the preparation
        /// outcome when preparation did not succeed.
        /// </summary>
        public async System.Threading.Tasks.Task<UpdateInstallOutcome> PrepareAndInstallLatestUpdateAsync()
        {
            // The identity is captured once and passed to both prepare and install, so the install
            // targets the same update that was prepared even if the core's latest identity changes
            // in between.
            var expectedUpdate = _core.LatestUpdateIdentity;
            if (expectedUpdate == null)
            {
                return UpdateInstallOutcome.NoUpdateIdentity;
            }

            var prepareOutcome = await _core.DownloadAndPrepareUpdateAsync(expectedUpdate);
            // Install runs only after a successful preparation; any other outcome is returned
            // unchanged for the caller to describe.
            if (prepareOutcome != UpdateInstallOutcome.Succeeded)
            {
                return prepareOutcome;
            }

            return await _core.InstallPreparedUpdateAsync(expectedUpdate);
        }

        /// <summary>
        /// Resets the update state. Call this when a download is cancelled but the UI
        /// needs to re-prompt for an update (e.g., when opening an Anchor point group).
        /// </summary>
        public void ResetUpdateState()
        {
            _core.ResetUpdateState();
        }

        /// <summary>
        /// Describes the outcome of a PONR 1 update-apply attempt in a human-readable form so callers
        /// can show an actionable message. Thin delegate to UpdateInstallOutcomes.Describe.
        /// </summary>
        public static string DescribeOutcome(UpdateInstallOutcome outcome) => UpdateInstallOutcomes.Describe(outcome);

        /// <summary>
        /// Gets the current environment type as a channel string
        /// </summary>
        private static string GetChannelFromEnvironment()
        {
            // Any unlisted environment type maps to "development", so a new enum value is checked
            // against the development channel until it is added here.
            return EnvironmentManager.Instance.EnvironmentType switch
            {
                EnvironmentType.Production => "production",
                EnvironmentType.Staging => "staging",
                EnvironmentType.Development => "development",
                _ => "development"
            };
        }

        /// <summary>
        /// Gets the base URL for the current environment
        /// </summary>
        private static string GetBaseUrlForEnvironment()
        {
            // E2E runs can point the update check at a release store on this machine.
            var overrideUrl = Environment.GetEnvironmentVariable("CFB_E2E_UPDATE_BASE_URL");
            if (!string.IsNullOrWhiteSpace(overrideUrl))
            {
                return overrideUrl;
            }

            // Unknown environment types fall back to the development bucket, matching the channel
            // fallback in GetChannelFromEnvironment so channel and download location never point
            // at different tiers.
            var bucketName = EnvironmentManager.Instance.EnvironmentType switch
            {
                EnvironmentType.Production => "lordetec-api-production-updates",
                EnvironmentType.Staging => "lordetec-api-staging-updates",
                EnvironmentType.Development => "lordetec-api-dev-updates",
                _ => "lordetec-api-dev-updates"
            };

            return $"https://{bucketName}.s3.amazonaws.com";
        }
    }
}
