// Stand-in for Autodesk.AutoCAD.EditorInput.PromptOptions, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }
}
