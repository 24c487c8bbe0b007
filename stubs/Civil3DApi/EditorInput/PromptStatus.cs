// Stand-in for Autodesk.AutoCAD.EditorInput.PromptStatus, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        Cancel = -5002,
        Error = -5001,
        Keyword = -5005,
        None = 5000,
        OK = 5100
    }
}
