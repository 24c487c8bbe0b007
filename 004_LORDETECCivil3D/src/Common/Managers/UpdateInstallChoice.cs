/*
 * Answer returned by AskInstallChoiceAsync: cancel, install immediately, or defer until the next
 * close.
 */
namespace LORDETEC.Civil3D.Common.Managers;

public enum UpdateInstallChoice
{
    Cancel,
    InstallNow,
    InstallOnNextClose
}
