/*
 * A WPF control that shows the current and available plugin versions with short source commits,
 * and runs update checks, installs and resets from two buttons. The check button's text also
 * serves as state. RefreshUpdateUiAsync sets it to "Install" when an update with info is
 * available, and the next click then installs instead of checking. UpdateManager's download events
 * set _isDownloading, and each path reads it before re-enabling the button, so the button stays
 * disabled during a download. Loading subscribes to those events, re-attaches the click handlers
 * and runs a silent check; unloading detaches them all.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.MVVM.Components
{
    public partial class UpdateNotification : UserControl
    {
        /// <summary>
        /// Set and cleared only by the UpdateManager download handlers below; while it is true, no
        /// handler here re-enables the check button.
        /// </summary>
        private bool _isDownloading = false;
        private string _latestVersion;
        /// <summary>
        /// The result of the last check, kept so that OnDownloadEndedOrCancelled can restore the
        /// "Install" text after a download finishes.
        /// </summary>
        private bool _updateAvailable;

        /// <summary>
        /// Null or whitespace gives "unknown"; otherwise the trimmed hash is cut to 12 characters.
        /// For example, a 40-character hash shows its first 12, and a 7-character hash stays whole.
        /// </summary>
        private static string ShortCommit(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unknown";
            }
            const int maxLength = 12;
            string trimmedValue = value.Trim();
            return trimmedValue.Length > maxLength ? trimmedValue.Substring(0, maxLength) : trimmedValue;
        }

        /// <summary>
        /// Lets a component with a missing or blank commit show the plugin commit instead.
        /// </summary>
        private static string PreferCommit(string primary, string fallback)
        {
            return string.IsNullOrWhiteSpace(primary) ? fallback : primary;
        }

        public UpdateNotification()
        {
            InitializeComponent();
            // The same handlers are removed on unload and added again on load; the Loaded handler
            // removes before adding, so each click runs a handler only once.
            CheckForUpdatesButton.Click += CheckForUpdatesButton_Click;
            ResetUpdateStateButton.Click += ResetUpdateStateButton_Click;
            UpdateLogger.Instance.LogMessage("UpdateNotification control initialized");
            UpdateLogger.Instance.LogMessage("DataContext: " + DataContext?.GetType().FullName);
        }

        // Initiate the update process when the button is clicked
        private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            // Save current version path before checking for updates
            try
            {
                // The folder sits under the local application data folder and is created if
                // missing before the current version path is saved into it.
                string desktopDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORDETEC_C3DVersionPath");
                if (!System.IO.Directory.Exists(desktopDir))
                {
                    System.IO.Directory.CreateDirectory(desktopDir);
                }
                WindowFocusHelper.SaveCurrentVersionPath(desktopDir, "LORDETEC_C3DVersionPath");
            }
            catch (Exception versionSaveEx)
            {
                // A failure to save the path is only logged, so the check or install below still
                // runs.
                UpdateLogger.Instance.LogException("Failed to save current version path before update check", versionSaveEx);
            }

            UpdateLogger.Instance.LogMessage("Automatic update check initiated");
            // After a check finds an installable update the button reads "Install", so this click
            // installs instead of checking again.
            if (IsInstallButtonState())
            {
                await DownloadSelectedUpdateAsync();
                return;
            }

            try
            {
                CheckForUpdatesButton.IsEnabled = false;
                CheckForUpdatesButton.Content = "Checking...";

                (bool updateAvailable, string latestVersion) = await UpdateManager.Instance.CheckForUpdatesAsync(false);
                _latestVersion = latestVersion;
                await RefreshUpdateUiAsync(updateAvailable, latestVersion);
            }
            catch (Exception ex)
            {
                UpdateLogger.Instance.LogException("Error during Automatic update check", ex);
                MessageBox.Show($"Error checking for updates: {ex.Message}", "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // If a download started during the check, the button stays disabled until
                // OnDownloadEndedOrCancelled enables it.
                if (!_isDownloading)
                {
                    CheckForUpdatesButton.IsEnabled = true;
                }
            }
        }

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

                // The manager's state and the local copies are cleared first, then a silent check
                // refreshes the labels. CheckForUpdatesSilently does not catch, so its errors
                // reach the dialog below.
                await CheckForUpdatesSilently();
            }
            catch (Exception ex)
            {
                UpdateLogger.Instance.LogException("Error resetting update state", ex);
                MessageBox.Show($"Error resetting update state: {ex.Message}", "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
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

        private bool IsInstallButtonState()
        {
            // An ordinal comparison against the exact text set by RefreshUpdateUiAsync or
            // OnDownloadEndedOrCancelled; changing that text there changes what a click does.
            return string.Equals(CheckForUpdatesButton.Content as string, "Install", StringComparison.Ordinal);
        }

        private async Task DownloadSelectedUpdateAsync()
        {
            try
            {
                CheckForUpdatesButton.IsEnabled = false;
                CheckForUpdatesButton.Content = "Please wait...";
                UpdateInstallOutcome outcome = await UpdateManager.Instance.PrepareAndInstallLatestUpdateAsync();
                // Any outcome other than Succeeded is turned into an exception so the user sees the
                // described outcome in the error dialog.
                if (outcome != UpdateInstallOutcome.Succeeded)
                {
                    UpdateLogger.Instance.LogMessage($"Update install did not proceed: outcome={outcome}");
                    throw new InvalidOperationException(UpdateManager.DescribeOutcome(outcome));
                }
            }
            catch (Exception ex)
            {
                UpdateLogger.Instance.LogException("Error during update install", ex);
                MessageBox.Show($"Error installing update: {ex.Message}", "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // If the install fails before any download starts, the text stays "Please wait..."
                // but the button is enabled, so the next click runs a check instead of an install.
                if (!_isDownloading)
                {
                    CheckForUpdatesButton.IsEnabled = true;
                }
            }
        }

        // Method to check for updates automatically (e.g., on startup)
        public async Task CheckForUpdatesSilently()
        {
            UpdateLogger.Instance.LogMessage("Silent update check initiated");
            (bool updateAvailable, string latestVersion) = await UpdateManager.Instance.CheckForUpdatesAsync(silent: true);
            _latestVersion = latestVersion;
            // Exceptions from the check propagate to the caller: the Loaded and reset handlers
            // catch them.
            await RefreshUpdateUiAsync(updateAvailable, latestVersion);
        }

        private async Task RefreshUpdateUiAsync(bool updateAvailable, string latestVersion)
        {
            _updateAvailable = updateAvailable;
            await Task.Delay(500);
            // The text and button changes go through the dispatcher, which runs them on the
            // control's UI thread whatever thread this method resumed on.
            await base.Dispatcher.InvokeAsync((Action)delegate
            {
                VersionTextBlock.Text = "Current Version: " + EnvironmentManager.Instance.VersionDisplay;
                // A null latest version shows "Not Available"; otherwise "v" is prefixed, so 1.4.2
                // shows "Available Version: v1.4.2".
                AvailableVersionTextBlock.Text = ((latestVersion != null) ? ("Available Version: v" + latestVersion) : "Not Available");
                EnvironmentTextBlock.Text = $"Update Channel: {EnvironmentManager.Instance.EnvironmentType}";

                UpdateInfo latestUpdateInfo = UpdateManager.Instance.LatestUpdateInfo;
                string pluginCommit = latestUpdateInfo?.SourceCommit;
                string frontendCommit = latestUpdateInfo?.FrontendCommit;
                string backendCommit = latestUpdateInfo?.BackendCommit;
                string powerSyncCommit = latestUpdateInfo?.PowerSyncCommit;

                PluginCommitTextBlock.Text = "Plugin: " + ShortCommit(pluginCommit);
                // Each component commit falls back to the plugin commit. With FrontendCommit blank
                // and SourceCommit "abcdef0123456789", the line reads "FE: abcdef012345".
                FrontendCommitTextBlock.Text = "FE: " + ShortCommit(PreferCommit(frontendCommit, pluginCommit));
                BackendCommitTextBlock.Text = "BE: " + ShortCommit(PreferCommit(backendCommit, pluginCommit));
                PowerSyncCommitTextBlock.Text = "Sync: " + ShortCommit(PreferCommit(powerSyncCommit, pluginCommit));

                if (!_isDownloading)
                {
                    // Install is offered only when the check reported an update and the manager
                    // also holds its LatestUpdateInfo.
                    bool canInstall = updateAvailable && UpdateManager.Instance.LatestUpdateInfo != null;
                    CheckForUpdatesButton.Content = (canInstall ? "Install" : "Check for Updates");
                    CheckForUpdatesButton.IsEnabled = true;
                }
                else
                {
                    // A download in progress overrides the check result until
                    // OnDownloadEndedOrCancelled runs.
                    CheckForUpdatesButton.Content = "Please wait...";
                    CheckForUpdatesButton.IsEnabled = false;
                }
            });
        }

        /// <summary>
        /// Handles UpdateManager.DownloadStarted; the button change goes through Dispatcher.Invoke,
        /// so it runs on the UI thread whichever thread raises the event.
        /// </summary>
        private void OnDownloadStarted()
        {
            _isDownloading = true;
            base.Dispatcher.Invoke((Action)delegate
            {
                CheckForUpdatesButton.Content = "Downloading...";
                CheckForUpdatesButton.IsEnabled = false;
            });
        }

        /// <summary>
        /// No new check runs when a download ends, so the button is restored from the stored
        /// _updateAvailable and the manager's current info.
        /// </summary>
        private void OnDownloadEndedOrCancelled()
        {
            _isDownloading = false;
            base.Dispatcher.Invoke((Action)delegate
            {
                bool canInstall = _updateAvailable && UpdateManager.Instance.LatestUpdateInfo != null;
                CheckForUpdatesButton.Content = (canInstall ? "Install" : "Check for Updates");
                CheckForUpdatesButton.IsEnabled = true;
            });
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // These subscriptions are made on each load and removed in UserControl_Unloaded, so a
            // control loaded again gets each event only once.
            UpdateManager.Instance.DownloadStarted += OnDownloadStarted;
            UpdateManager.Instance.OnDownloadEndedOrCancelled += OnDownloadEndedOrCancelled;
            // Removing before adding leaves exactly one handler, whether or not the constructor's
            // or an earlier load's handler is still attached.
            CheckForUpdatesButton.Click -= CheckForUpdatesButton_Click;
            CheckForUpdatesButton.Click += CheckForUpdatesButton_Click;
            ResetUpdateStateButton.Click -= ResetUpdateStateButton_Click;
            ResetUpdateStateButton.Click += ResetUpdateStateButton_Click;
            _latestVersion = null;
            // The button stays disabled during the half-second delay and the silent check, so a
            // click cannot start a second check.
            CheckForUpdatesButton.IsEnabled = false;
            CheckForUpdatesButton.Content = "Checking...";
            try
            {
                await Task.Delay(500);
                await CheckForUpdatesSilently();
            }
            catch (Exception ex)
            {
                // A failed silent check is only logged. The button text falls back to "Check for
                // Updates" unless a download is running.
                UpdateLogger.Instance.LogException("Error during silent update check", ex);
                if (!_isDownloading)
                {
                    CheckForUpdatesButton.Content = "Check for Updates";
                }
            }
            // Runs after both success and failure, so the button is enabled even when the check
            // threw.
            if (!_isDownloading)
            {
                CheckForUpdatesButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Also detaches the click handlers attached in the constructor; they are attached again
        /// when the control is loaded again.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Without these removals the singleton's events would keep a reference to this control
            // and keep changing its button after it is unloaded.
            UpdateManager.Instance.DownloadStarted -= OnDownloadStarted;
            UpdateManager.Instance.OnDownloadEndedOrCancelled -= OnDownloadEndedOrCancelled;
            CheckForUpdatesButton.Click -= CheckForUpdatesButton_Click;
            ResetUpdateStateButton.Click -= ResetUpdateStateButton_Click;
        }
    }

}
