using System.Threading.Tasks;
using System.Windows.Forms;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// The plug-in's update UI: the install question, errors and "up to date" are message boxes;
    /// progress and status go to the update log.
    /// </summary>
    public sealed class CadUpdateUI : IUpdateUI
    {
        private const string Caption = "LORDETEC - Update";

        /// <summary>
        /// Yes installs now (Civil 3D closes), No installs when Civil 3D closes, Cancel keeps the
        /// current version.
        /// </summary>
        public Task<UpdateInstallChoice> AskInstallChoiceAsync(string version, string releaseNotes)
        {
            string text = $"Version {version} is available.";
            if (!string.IsNullOrWhiteSpace(releaseNotes))
            {
                text += "\n\n" + releaseNotes;
            }

            text += "\n\nYes: install now (Civil 3D closes).\nNo: install when Civil 3D closes.\nCancel: not now.";
            DialogResult answer = MessageBox.Show(text, Caption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
            UpdateInstallChoice choice = answer == DialogResult.Yes
                ? UpdateInstallChoice.InstallNow
                : answer == DialogResult.No ? UpdateInstallChoice.InstallOnNextClose : UpdateInstallChoice.Cancel;
            return Task.FromResult(choice);
        }

        public void ShowDownloadProgress(string version, long downloadedBytes, long? totalBytes)
        {
            UpdateLogger.Instance.LogMessage(
                $"Downloading {version}: {downloadedBytes} of {(totalBytes.HasValue ? totalBytes.Value.ToString() : "?")} bytes");
        }

        public void ShowUpdateStatus(string status)
        {
            UpdateLogger.Instance.LogMessage(status);
        }

        public void ShowNoUpdatesAvailable(string currentVersion)
        {
            MessageBox.Show($"LORDETEC is up to date (v{currentVersion}).", Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void ShowError(string message)
        {
            UpdateLogger.Instance.LogMessage("Error: " + message);
            MessageBox.Show(message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public void ShowInstallScheduled(string version)
        {
            MessageBox.Show($"Version {version} will install when Civil 3D closes.", Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void FocusMainWindow()
        {
            WindowFocusHelper.FocusAnyC3DWindow();
        }

        /// <summary>
        /// The questions are message boxes that close themselves, so there is no window to close.
        /// </summary>
        public void CloseUpdateWindow()
        {
        }
    }
}
