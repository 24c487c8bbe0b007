/*
 * Describes the update dialog: an async install prompt that resolves to an UpdateInstallChoice,
 * then progress, status, error and scheduling notices.
 */
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Managers
{
    public interface IUpdateUI
    {
        Task<UpdateInstallChoice> AskInstallChoiceAsync(string version, string releaseNotes);
        void ShowDownloadProgress(string version, long downloadedBytes, long? totalBytes);
        void ShowUpdateStatus(string status);
        void ShowNoUpdatesAvailable(string currentVersion);
        void ShowError(string message);
        void ShowInstallScheduled(string version);
        void FocusMainWindow();
        void CloseUpdateWindow();
    }

    /// <summary>
    /// Three answers to the install prompt; Cancel is zero and so is the default value.
    /// </summary>
    public enum UpdateInstallChoice
    {
        Cancel,
        InstallNow,
        InstallOnNextClose
    }
}
