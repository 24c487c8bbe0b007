// Stand-in for Autodesk.AutoCAD.EditorInput.PromptDoubleResult, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string stringResult, double value) : base(status, stringResult)
        {
            Value = value;
        }

        public double Value { get; }
    }
}
