// Stand-in for Autodesk.AutoCAD.EditorInput.PromptKeywordOptions, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptKeywordOptions : PromptEditorOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }

        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords)
        {
            SetMessageAndKeywords(messageAndKeywords, globalKeywords);
        }

        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }
}
