// Stand-in for Autodesk.Civil.Settings.SettingsBase (the host's API), written for this project.
namespace Autodesk.Civil.Settings
{
    public abstract class SettingsBase
    {
    }
}
