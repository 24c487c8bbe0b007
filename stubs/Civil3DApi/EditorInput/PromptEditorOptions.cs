// Stand-in for Autodesk.AutoCAD.EditorInput.PromptEditorOptions, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public abstract class PromptEditorOptions : PromptOptions
    {
        protected PromptEditorOptions(string message) : base(message) { }
    }
}
