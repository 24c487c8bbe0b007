// Stand-in for Autodesk.AutoCAD.EditorInput.PromptResult, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }

        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }
}
