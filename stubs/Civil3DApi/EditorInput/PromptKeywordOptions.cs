// Stand-in for Autodesk.AutoCAD.EditorInput.PromptKeywordOptions, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
    }
}
