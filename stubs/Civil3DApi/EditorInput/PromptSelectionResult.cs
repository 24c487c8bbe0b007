// Stand-in for Autodesk.AutoCAD.EditorInput.PromptSelectionResult, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status, null)
        {
            Value = value;
        }

        public SelectionSet Value { get; }
    }
}
