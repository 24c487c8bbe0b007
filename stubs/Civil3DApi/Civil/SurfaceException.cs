// Stand-in for Autodesk.Civil.SurfaceException (the host's API), written for this project.
namespace Autodesk.Civil
{
    public class SurfaceException : CivilException
    {
        public SurfaceException(string message) : base(message) { }
    }
}
