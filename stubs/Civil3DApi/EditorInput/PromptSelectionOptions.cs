// Stand-in for Autodesk.AutoCAD.EditorInput.PromptSelectionOptions, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public string MessageForRemoval { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
        public bool RejectObjectsFromNonCurrentSpace { get; set; }
        public bool RejectPaperspaceViewport { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }
}
