// Stand-in for Autodesk.AutoCAD.Runtime.IExtensionApplication, written for this project.
namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
