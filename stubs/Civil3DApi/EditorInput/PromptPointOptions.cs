// Stand-in for Autodesk.AutoCAD.EditorInput.PromptPointOptions, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
    }
}
