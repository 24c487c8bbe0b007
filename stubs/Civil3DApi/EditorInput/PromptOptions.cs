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
        public bool AppendKeywordsToMessage { get; set; } = true;

        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            Keywords.Clear();
            foreach (var name in globalKeywords.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                Keywords.Add(name);
            }
        }
    }
}
