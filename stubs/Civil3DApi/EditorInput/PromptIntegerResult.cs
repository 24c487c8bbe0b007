// Stand-in for Autodesk.AutoCAD.EditorInput.PromptIntegerResult, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string stringResult, int value) : base(status, stringResult)
        {
            Value = value;
        }

        public int Value { get; }
    }
}
