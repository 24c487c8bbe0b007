/*
 * Checks a release store for updates on a channel chosen from the environment type, records
 * whether an update is pending, downloads it in the background, and installs it on request.
 * CheckForUpdatesAsync updates availability, starts or reuses the background download, and then
 * raises a tray notice. InstallPendingUpdateAsync shows a progress window, awaits the same
 * download and checks the window's consent before asking UpdateManagerCore to install. Both paths
 * share the download task and its identity, so an unfinished download for the same update is
 * reused rather than started again. Failures go to the notify callback and the update UI, and are
 * logged through WebView2InitLogger.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Configuration;

namespace LORDETEC.Civil3D.DesktopHost
{
    internal sealed class DesktopUpdateCoordinator
    {
        private readonly UpdateManagerCore _updateManagerCore;
        private readonly DesktopUpdateUi _updateUi;
        /// <summary>
        /// Tray notification callback taking icon, title, text and a flag; it is passed true for
        /// the update-available notice and false for failure notices.
        /// </summary>
        private readonly Action<ToolTipIcon, string, string, bool> _notify;
        /// <summary>
        /// Latest download task and the identity it belongs to. A new call for the same identity
        /// reuses the task while it is still running.
        /// </summary>
        private Task<UpdateInstallOutcome> _backgroundDownloadTask;
        private UpdateIdentity _backgroundDownloadIdentity;

        internal DesktopUpdateCoordinator(Action<ToolTipIcon, string, string, bool> notify)
        {
            _notify = notify ?? throw new ArgumentNullException(nameof(notify));
            _updateUi = new DesktopUpdateUi();
            // Wires the core to an HTTP downloader, this UI, a CAD process launcher, the logger
            // adapter, the resolved base URL and the downloads directory.
            _updateManagerCore = new UpdateManagerCore(
                new HttpClientDownloader(),
                _updateUi,
                new CadProcessLauncher(new DesktopApplication()),
                new DesktopUpdateLoggerAdapter(),
                ResolveBaseUrl(),
                DesktopHostPaths.GetUpdateDownloadsDirectoryPath(),
                null);
        }

        internal bool UpdateAvailable { get; private set; }
        internal string PendingUpdateVersion { get; private set; }
        internal UpdateIdentity PendingUpdateIdentity { get; private set; }

        internal event Action UpdateAvailabilityChanged;

        internal async Task CheckForUpdatesAsync(bool silent)
        {
            // A blank LatestVersion leaves all availability state unchanged and skips download and
            // notification.
            var result = await _updateManagerCore.CheckForUpdatesAsync(ResolveChannel(), EnvironmentManager.Instance.Version, silent);
            if (string.IsNullOrWhiteSpace(result.LatestVersion))
                return;

            SetUpdateAvailability(result.UpdateAvailable, result.LatestVersion);
            if (!result.UpdateAvailable)
                return;

            var updateIdentity = _updateManagerCore.LatestUpdateIdentity;
            if (updateIdentity == null)
                return;

            // The download starts before the notice check and is not awaited here; a fault in it
            // surfaces through ObserveBackgroundDownload.
            BeginBackgroundDownload(updateIdentity);

            // In silent mode the notice is shown only when TryMarkNotifiedVersion returns true for
            // this version; a non-silent check always notifies.
            if (silent && !DesktopUpdateNotificationStateStore.TryMarkNotifiedVersion(result.LatestVersion, null))
                return;

            _notify(ToolTipIcon.Info, "LORDETEC - Update available", "The update is downloading in the background. Click to install when ready.", true);
        }

        internal async Task InstallPendingUpdateAsync()
        {
            // With nothing pending, a non-silent check runs first, and the method returns quietly
            // if still nothing is available.
            if (!UpdateAvailable)
            {
                await CheckForUpdatesAsync(false);
                if (!UpdateAvailable)
                    return;
            }

            var expectedUpdate = PendingUpdateIdentity;
            if (expectedUpdate == null)
                return;

            var latestVersion = expectedUpdate.Version;
            // The window opens before the download is awaited. Its consent token is checked after
            // the download and again if an error occurs.
            var consent = _updateUi.ShowProgressWindow(latestVersion);

            try
            {
                // Returns the running background task for the same update, or an already completed
                // success if the update is prepared, rather than downloading twice.
                var downloadOutcome = await BeginBackgroundDownload(expectedUpdate);
                if (downloadOutcome != UpdateInstallOutcome.Succeeded)
                    throw new InvalidOperationException(UpdateInstallOutcomes.Describe(downloadOutcome));

                // Revoked consent, or a prepared update that no longer matches the expected
                // identity, stops the install without showing an error.
                if (!consent.IsValid || !_updateManagerCore.IsUpdatePreparedFor(expectedUpdate))
                {
                    WebView2InitLogger.Instance.LogMessage("[DesktopHost][Update] Install consent was revoked before scheduling.", null);
                    return;
                }

                var installOutcome = await _updateManagerCore.InstallPreparedUpdateAsync(expectedUpdate);
                if (installOutcome != UpdateInstallOutcome.Succeeded)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        $"[DesktopHost][Update] Install did not proceed: outcome={installOutcome}", null);
                    throw new InvalidOperationException(UpdateInstallOutcomes.Describe(installOutcome));
                }
            }
            catch (Exception ex)
            {
                // When consent is no longer valid, the error is not shown to the user.
                if (!consent.IsValid)
                    return;
                _updateUi.ShowError("The update could not be prepared. You can retry from the update menu.\n\n" + ex.GetType().Name + ": " + ex.Message);
                _notify(ToolTipIcon.Error, "LORDETEC - Update failed", "The update could not be prepared. You can retry from the update menu.", false);
            }
        }

        private Task<UpdateInstallOutcome> BeginBackgroundDownload(UpdateIdentity expectedUpdate)
        {
            if (_updateManagerCore.IsUpdatePreparedFor(expectedUpdate))
            {
                return Task.FromResult(UpdateInstallOutcome.Succeeded);
            }

            // A different identity or a finished task starts a fresh download and replaces both
            // fields; the earlier task is not cancelled.
            if (_backgroundDownloadTask != null &&
                !_backgroundDownloadTask.IsCompleted &&
                expectedUpdate.Equals(_backgroundDownloadIdentity))
            {
                return _backgroundDownloadTask;
            }

            _backgroundDownloadIdentity = expectedUpdate;
            _backgroundDownloadTask = _updateManagerCore.DownloadAndPrepareUpdateAsync(expectedUpdate);
            ObserveBackgroundDownload(_backgroundDownloadTask, expectedUpdate);
            return _backgroundDownloadTask;
        }

        /// <summary>
        /// Async void keeps the observation fire-and-forget. The catch is needed because an
        /// exception leaving an async void method reaches no caller. Only thrown faults trigger the
        /// notice here; a non-success outcome does not.
        /// </summary>
        private async void ObserveBackgroundDownload(Task<UpdateInstallOutcome> downloadTask, UpdateIdentity expectedUpdate)
        {
            try
            {
                await downloadTask;
            }
            catch (Exception ex)
            {
                _notify(ToolTipIcon.Error, "LORDETEC - Update download failed", "The update could not be downloaded. Click Install Update to retry.", false);
                WebView2InitLogger.Instance.LogMessage(
                    $"[DesktopHost][Update] Background update observation failed for version {expectedUpdate.Version}",
                    ex);
            }
        }

        private void SetUpdateAvailability(bool available, string latestVersion)
        {
            // The change test runs before the fields are assigned. Example: same availability and
            // version but a new identity from the core still fires the event.
            var changed = UpdateAvailable != available
                || !string.Equals(PendingUpdateVersion, latestVersion, StringComparison.OrdinalIgnoreCase)
                || !Equals(PendingUpdateIdentity, _updateManagerCore.LatestUpdateIdentity);
            UpdateAvailable = available;
            PendingUpdateVersion = latestVersion;
            // The identity is cleared when no update is available, so InstallPendingUpdateAsync
            // has nothing to install.
            PendingUpdateIdentity = available ? _updateManagerCore.LatestUpdateIdentity : null;
            if (changed)
                UpdateAvailabilityChanged?.Invoke();
        }

        private static string ResolveChannel()
        {
            // Any environment type other than Staging or Production maps to the development
            // channel.
            switch (EnvironmentManager.Instance.EnvironmentType)
            {
                case EnvironmentType.Staging:
                    return "staging";
                case EnvironmentType.Production:
                    return "production";
                default:
                    return "development";
            }
        }

        private static string ResolveBaseUrl()
        {
            // E2E runs can point the update check at a release store on this machine.
            var overrideUrl = Environment.GetEnvironmentVariable("CFB_E2E_UPDATE_BASE_URL");
            // A blank or whitespace override is ignored, and the URL then falls back to the
            // environment type.
            if (!string.IsNullOrWhiteSpace(overrideUrl))
                return overrideUrl;

            switch (EnvironmentManager.Instance.EnvironmentType)
            {
                case EnvironmentType.Staging:
                    return "https://release-store-staging.example";
                case EnvironmentType.Production:
                    return "https://release-store-production.example";
                default:
                    return "https://release-store-dev.example";
            }
        }
    }

    /// <summary>
    /// Forwards update-core log calls to WebView2InitLogger with a DesktopHost update prefix.
    /// Nothing is buffered here, so FlushLogBuffer does nothing.
    /// </summary>
    internal sealed class DesktopUpdateLoggerAdapter : IUpdateLogger
    {
        public void LogMessage(string message)
        {
            WebView2InitLogger.Instance.LogMessage($"[DesktopHost][Update] {message}", null);
        }

        public void LogException(string message, Exception ex)
        {
            WebView2InitLogger.Instance.LogMessage($"[DesktopHost][Update] {message}", ex);
        }

        public void FlushLogBuffer() { }
    }
}
