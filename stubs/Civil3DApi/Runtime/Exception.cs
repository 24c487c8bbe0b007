// Stand-in for the host's API (Autodesk.AutoCAD.Runtime.Exception), written for this project.
namespace Autodesk.AutoCAD.Runtime
{
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base(errorStatus == ErrorStatus.OK ? "Exception" : "e" + errorStatus) => ErrorStatus = errorStatus;
        public Exception(ErrorStatus errorStatus, string message) : base(message) => ErrorStatus = errorStatus;

        public ErrorStatus ErrorStatus { get; }
    }
}
