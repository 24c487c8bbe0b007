// Stand-in for Autodesk.AutoCAD.EditorInput.PromptSelectionOptions, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
    }
}
