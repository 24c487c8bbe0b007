/*
 * A WPF control that shows the current and available plugin versions and drives update checks and
 * installs through the UpdateManager singleton. One button, CheckForUpdatesButton, does two jobs.
 * RefreshUpdateUiAsync sets its content to "Install" when an update with info is available, and
 * the click handler reads that content back to choose between checking and installing.
 * DownloadStarted and OnDownloadEndedOrCancelled from UpdateManager are subscribed in
 * UserControl_Loaded and removed in UserControl_Unloaded. They toggle _isDownloading, which every
 * path checks before re-enabling the button. On load and after a reset, a check runs through
 * CheckForUpdatesSilently.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Environments;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime;
using SentrySdk = Sentry.SentrySdk;
using SentryLevel = Sentry.SentryLevel;
using SentryOptions = Sentry.SentryOptions;
using LORDETEC.Civil3D.Common.Loggers;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.Win32;

namespace LORDETEC.Civil3D.Common.MVVM.Components
{
    public partial class UpdateNotification : UserControl
    {
        /// <summary>
        /// Changed only by the UpdateManager download handlers. While it is true, the finally
        /// blocks and the UI refresh leave the button disabled.
        /// </summary>
        private bool _isDownloading = false;
        /// <summary>
        /// Holds the version string from the most recent check; cleared on load and on reset.
        /// </summary>
        private string _latestVersion = null;
        /// <summary>
        /// Result of the last check, kept so OnDownloadEndedOrCancelled can restore "Install" or
        /// "Check for Updates" without running a new check.
        /// </summary>
        private bool _updateAvailable = false;

        /// <summary>
        /// Null, empty or whitespace gives "unknown". Otherwise the value is trimmed and cut to at
        /// most 12 characters, so a 40-character hash shows its first 12 characters and "  abc "
        /// shows "abc".
        /// </summary>
        private static string ShortCommit(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "unknown";
            var trimmed = value.Trim();
            return trimmed.Length <= 12 ? trimmed : trimmed.Substring(0, 12);
        }

        /// <summary>
        /// Uses the fallback when primary is null, empty or whitespace. The fallback can itself be
        /// null, which ShortCommit then shows as "unknown".
        /// </summary>
        private static string PreferCommit(string primary, string fallback)
        {
            return string.IsNullOrWhiteSpace(primary) ? fallback : primary;
        }

        public UpdateNotification()
        {
            InitializeComponent();
            // Handlers are attached here as well as in UserControl_Loaded. Loaded removes each one
            // before adding it, so only one subscription remains.
            CheckForUpdatesButton.Click += CheckForUpdatesButton_Click;
            ResetUpdateStateButton.Click += ResetUpdateStateButton_Click;

            UpdateLogger.Instance.LogMessage("UpdateNotification control initialized");
            // At construction the DataContext may not be set yet, in which case the interpolation
            // logs an empty type name.
            UpdateLogger.Instance.LogMessage($"DataContext: {DataContext?.GetType().FullName}");
        }

        /// <summary>
        /// The version path is saved first on every click, then the button text picks the path.
        /// "Install" runs the install flow and skips the check; any other text runs a check.
        /// </summary>
        private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            // Save current version path to LocalAppData before update check
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string versionPathFolder = System.IO.Path.Combine(localAppData, "LORDETEC_C3DVersionPath");
                
                // Create directory if it doesn't exist
                if (!System.IO.Directory.Exists(versionPathFolder))
                {
                    System.IO.Directory.CreateDirectory(versionPathFolder);
                }
                
                // Save current version path
                WindowFocusHelper.SaveCurrentVersionPath(versionPathFolder, "LORDETEC_C3DVersionPath");
            }
            catch (Exception ex)
            {
                UpdateLogger.Instance.LogException("Failed to save current version path before update check", ex);
                // Continue with update check even if saving path fails
            }
            
            UpdateLogger.Instance.LogMessage("Automatic update check initiated");
            
            // If button shows "Install", trigger the install flow instead
            if (IsInstallButtonState())
            {
                // Returning here means the install method's own finally handles re-enabling, not
                // the one below.
                await DownloadSelectedUpdateAsync();
                return;
            }
            
            try
            {
                // Disable the button while checking
                CheckForUpdatesButton.IsEnabled = false;
                CheckForUpdatesButton.Content = "Checking...";
                
                // Passes showDialogs: false, unlike CheckForUpdatesSilently. Failures surface
                // through the MessageBox in the catch below.
                var (updateAvailable, latestVersion) = await UpdateManager.Instance.CheckForUpdatesAsync(showDialogs: false);
                _latestVersion = latestVersion;
                // On success the refresh sets the content and enabled state itself. The finally
                // below covers the exception path, where the refresh never ran.
                await RefreshUpdateUiAsync(updateAvailable, latestVersion);
            }
            catch (Exception ex)
            {
                UpdateLogger.Instance.LogException("Error during Automatic update check", ex);
                MessageBox.Show($"Error checking for updates: {ex.Message}", 
                               "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-enable the button if not downloading
                if (!_isDownloading)
                {
                    CheckForUpdatesButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Disables both buttons, resets UpdateManager and the local fields, then reruns a check so
        /// the display matches the reset state. Exceptions from that check are also caught here.
        /// </summary>
        private async void ResetUpdateStateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ResetUpdateStateButton.IsEnabled = false;
                CheckForUpdatesButton.IsEnabled = false;
                CheckForUpdatesButton.Content = "Resetting...";

                UpdateLogger.Instance.LogMessage("Update state reset requested from the update window");
                UpdateManager.Instance.ResetUpdateState();
                _latestVersion = null;
                _updateAvailable = false;

                await CheckForUpdatesSilently();
            }
            catch (Exception ex)
            {
                UpdateLogger.Instance.LogException("Error resetting update state", ex);
                MessageBox.Show($"Error resetting update state: {ex.Message}", 
                               "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ResetUpdateStateButton.IsEnabled = true;
                if (!_isDownloading)
                {
                    CheckForUpdatesButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// The mode depends on the exact, ordinal text "Install", so the literals in
        /// RefreshUpdateUiAsync and OnDownloadEndedOrCancelled must match this one. Non-string
        /// content becomes null through "as string" and compares false.
        /// </summary>
        private bool IsInstallButtonState()
        {
            // Compare content to the constant string "Install"
            return string.Equals(CheckForUpdatesButton.Content as string, "Install", System.StringComparison.Ordinal);
        }

        private async Task DownloadSelectedUpdateAsync()
        {
            try
            {
                CheckForUpdatesButton.IsEnabled = false;
                CheckForUpdatesButton.Content = "Please wait...";

                // Every outcome other than Succeeded is turned into an exception so the shared
                // catch logs it and shows its description.
                var outcome = await UpdateManager.Instance.PrepareAndInstallLatestUpdateAsync();
                // For example, any non-Succeeded outcome becomes an InvalidOperationException
                // whose message is the text from DescribeOutcome, and the user sees it in the
                // MessageBox.
                if (outcome != UpdateInstallOutcome.Succeeded)
                {
                    UpdateLogger.Instance.LogMessage($"Update install did not proceed: outcome={outcome}");
                    throw new InvalidOperationException(UpdateManager.DescribeOutcome(outcome));
                }
            }
            catch (Exception ex)
            {
                UpdateLogger.Instance.LogException("Error during update install", ex);
                MessageBox.Show($"Error installing update: {ex.Message}",
                    "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // If DownloadStarted fired during the install and no end event has arrived yet,
                // the button stays disabled until OnDownloadEndedOrCancelled re-enables it.
                if (!_isDownloading)
                {
                    CheckForUpdatesButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Does not catch exceptions itself. UserControl_Loaded and the reset handler wrap their
        /// calls in try/catch.
        /// </summary>
        public async Task CheckForUpdatesSilently()
        {
            UpdateLogger.Instance.LogMessage("Silent update check initiated");
            var (updateAvailable, latestVersion) = await UpdateManager.Instance.CheckForUpdatesAsync(showDialogs: true);
            _latestVersion = latestVersion;
            await RefreshUpdateUiAsync(updateAvailable, latestVersion);
        }

        private async Task RefreshUpdateUiAsync(bool updateAvailable, string latestVersion)
        {
            // Stored before the delay, so OnDownloadEndedOrCancelled sees this result even if it
            // fires during the 500 ms wait.
            _updateAvailable = updateAvailable;
            
            // Give a small delay for UI updates
            await Task.Delay(500);
            
            // Update UI on the UI thread
            await Dispatcher.InvokeAsync(() =>
            {
                VersionTextBlock.Text = $"Current Version: {EnvironmentManager.Instance.VersionDisplay}";
                // A null version shows "Not Available"; otherwise a "v" is prefixed, so "2.3.1" is
                // shown as "Available Version: v2.3.1".
                AvailableVersionTextBlock.Text = latestVersion != null ?
                    $"Available Version: v{latestVersion}" :
                    "Not Available";
                EnvironmentTextBlock.Text = $"Update Channel: {EnvironmentManager.Instance.EnvironmentType}";

                // Per-submodule commit display. sourceCommit is the plugin
                // commit; the fe/be/ps commits fall back to it when the
                // manifest omits them.
                var info = UpdateManager.Instance.LatestUpdateInfo;
                string sourceCommit = info?.SourceCommit;
                string feCommit = info?.FrontendCommit;
                string beCommit = info?.BackendCommit;
                string psCommit = info?.PowerSyncCommit;

                PluginCommitTextBlock.Text = "Plugin: " + ShortCommit(sourceCommit);
                FrontendCommitTextBlock.Text = "FE: " + ShortCommit(PreferCommit(feCommit, sourceCommit));
                BackendCommitTextBlock.Text = "BE: " + ShortCommit(PreferCommit(beCommit, sourceCommit));
                PowerSyncCommitTextBlock.Text = "Sync: " + ShortCommit(PreferCommit(psCommit, sourceCommit));
                
                if (!_isDownloading)
                {
                    // Set button to Install when an update is available; otherwise Check for Updates
                    bool hasInstallableUpdate = updateAvailable && (UpdateManager.Instance.LatestUpdateInfo != null);
                    CheckForUpdatesButton.Content = hasInstallableUpdate ? "Install" : "Check for Updates";
                    CheckForUpdatesButton.IsEnabled = true;
                }
                else
                {
                    // During a download the refresh forces the waiting state, whatever the check
                    // returned.
                    CheckForUpdatesButton.Content = "Please wait...";
                    CheckForUpdatesButton.IsEnabled = false;
                }
            });
        }

        /// <summary>
        /// Dispatcher.Invoke runs the button change on the control's dispatcher thread and blocks
        /// the caller until it finishes, whichever thread raises the event.
        /// </summary>
        private void OnDownloadStarted()
        {
            _isDownloading = true;
            this.Dispatcher.Invoke(() =>
            {
                CheckForUpdatesButton.Content = "Downloading...";
                CheckForUpdatesButton.IsEnabled = false;
            });
        }

        private void OnDownloadEndedOrCancelled()
        {
            // Cleared before the UI update, so later finally blocks and refreshes can enable the
            // button again.
            _isDownloading = false;
            
            // Restore appropriate button state
            this.Dispatcher.Invoke(() =>
            {
                bool hasInstallableUpdate = _updateAvailable && (UpdateManager.Instance.LatestUpdateInfo != null);
                CheckForUpdatesButton.Content = hasInstallableUpdate ? "Install" : "Check for Updates";
                CheckForUpdatesButton.IsEnabled = true;
            });
        }

        /// <summary>
        /// Steps run in order: subscribe to download events, re-attach the click handlers, show
        /// "Checking...", wait 500 ms, then check. The subscriptions are removed on unload, so each
        /// load adds them only once.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateManager.Instance.DownloadStarted += OnDownloadStarted;
            UpdateManager.Instance.OnDownloadEndedOrCancelled += OnDownloadEndedOrCancelled;

            // Re-attach button handlers removed by a previous unload
            CheckForUpdatesButton.Click -= CheckForUpdatesButton_Click;
            CheckForUpdatesButton.Click += CheckForUpdatesButton_Click;
            ResetUpdateStateButton.Click -= ResetUpdateStateButton_Click;
            ResetUpdateStateButton.Click += ResetUpdateStateButton_Click;

            // Set initial state
            _latestVersion = null; // Start with no update info
            
            // Disable update button while initial check happens
            CheckForUpdatesButton.IsEnabled = false;
            CheckForUpdatesButton.Content = "Checking...";
            
            // Give time for the UI to initialize
            await Task.Delay(500);
            
            // Check for updates silently on load
            try
            {
                await CheckForUpdatesSilently();
            }
            catch (Exception ex)
            {
                UpdateLogger.Instance.LogException("Error during initial update check", ex);
                // The content is reset only if no download began meanwhile; otherwise
                // "Downloading..." is kept.
                if (!_isDownloading)
                {
                    CheckForUpdatesButton.Content = "Check for Updates";
                }
            }
            
            // Enable button after initial check completes
            if (!_isDownloading)
            {
                CheckForUpdatesButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Removes exactly what Loaded adds, including the click handlers from the constructor;
        /// this is why Loaded re-adds them.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe to avoid multiple handlers firing on subsequent loads
            UpdateManager.Instance.DownloadStarted -= OnDownloadStarted;
            UpdateManager.Instance.OnDownloadEndedOrCancelled -= OnDownloadEndedOrCancelled;
            CheckForUpdatesButton.Click -= CheckForUpdatesButton_Click;
            ResetUpdateStateButton.Click -= ResetUpdateStateButton_Click;
        }
    }
}
