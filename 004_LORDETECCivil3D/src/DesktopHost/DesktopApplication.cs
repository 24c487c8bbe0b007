using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.DesktopHost
{
    /// <summary>
    /// The companion as the application the update flow quits: the installer is scheduled by the
    /// plug-in's launcher, and quitting ends the companion.
    /// </summary>
    internal sealed class DesktopApplication : IAutoCADApplication
    {
        public void Quit()
        {
            DesktopHostProgram.RequestShutdown();
        }
    }
}
