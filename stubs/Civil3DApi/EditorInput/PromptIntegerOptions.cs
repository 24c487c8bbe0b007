// Stand-in for Autodesk.AutoCAD.EditorInput.PromptIntegerOptions, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptIntegerOptions : PromptNumericalOptions
    {
        private int _defaultValue;

        public PromptIntegerOptions(string message) : base(message) { }

        // Setting a default makes Enter answer with it.
        public int DefaultValue
        {
            get => _defaultValue;
            set { _defaultValue = value; UseDefaultValue = true; }
        }
    }
}
