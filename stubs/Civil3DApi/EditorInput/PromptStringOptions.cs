// Stand-in for Autodesk.AutoCAD.EditorInput.PromptStringOptions, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptStringOptions : PromptOptions
    {
        private string _defaultValue;

        public PromptStringOptions(string message) : base(message) { }

        // The whole line is the answer, spaces and all.
        public bool AllowSpaces { get; set; }
        public bool UseDefaultValue { get; set; }

        // Setting a default makes Enter answer with it.
        public string DefaultValue
        {
            get => _defaultValue;
            set { _defaultValue = value; UseDefaultValue = value != null; }
        }
    }
}
