using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.DesktopHost
{
    /// <summary>
    /// The companion's update UI: progress and status go to the companion log, and the user's
    /// consent to install is the consent handed out by ShowProgressWindow, which a newer
    /// progress window or closing it revokes.
    /// </summary>
    internal sealed class DesktopUpdateUi : IUpdateUI
    {
        private DesktopUpdateConsent _consent;

        internal DesktopUpdateConsent ShowProgressWindow(string version)
        {
            var consent = new DesktopUpdateConsent();
            Interlocked.Exchange(ref _consent, consent)?.Revoke();
            Log($"Preparing update {version}");
            return consent;
        }

        /// <summary>
        /// The companion asks through its progress window, never through this prompt, so nothing
        /// is installed from here.
        /// </summary>
        public Task<UpdateInstallChoice> AskInstallChoiceAsync(string version, string releaseNotes)
        {
            return Task.FromResult(UpdateInstallChoice.Cancel);
        }

        public void ShowDownloadProgress(string version, long downloadedBytes, long? totalBytes)
        {
            Log($"Downloading {version}: {downloadedBytes} of {(totalBytes.HasValue ? totalBytes.Value.ToString() : "?")} bytes");
        }

        public void ShowUpdateStatus(string status) => Log(status);

        public void ShowNoUpdatesAvailable(string currentVersion) => Log($"Up to date (v{currentVersion})");

        public void ShowError(string message) => Log("Error: " + message);

        public void ShowInstallScheduled(string version) => Log($"Update {version} will install when the companion closes");

        public void FocusMainWindow()
        {
        }

        public void CloseUpdateWindow()
        {
            Interlocked.Exchange(ref _consent, null)?.Revoke();
        }

        private static void Log(string message)
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost][Update] " + message, null);
        }
    }

    internal sealed class DesktopUpdateConsent
    {
        private int _revoked;

        internal bool IsValid => Volatile.Read(ref _revoked) == 0;

        internal void Revoke() => Interlocked.Exchange(ref _revoked, 1);
    }
}
