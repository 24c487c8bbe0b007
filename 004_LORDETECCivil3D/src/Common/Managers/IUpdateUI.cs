/*
 * Update UI contract: asks for an install choice from the version and notes, then shows progress
 * (the total may be unknown), status, errors and scheduling.
 */
namespace LORDETEC.Civil3D.Common.Managers;

using System.Threading.Tasks;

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
