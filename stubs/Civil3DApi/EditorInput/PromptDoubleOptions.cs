// Stand-in for Autodesk.AutoCAD.EditorInput.PromptDoubleOptions, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptDoubleOptions : PromptNumericalOptions
    {
        private double _defaultValue;

        public PromptDoubleOptions(string message) : base(message) { }

        // Setting a default makes Enter answer with it.
        public double DefaultValue
        {
            get => _defaultValue;
            set { _defaultValue = value; UseDefaultValue = true; }
        }
    }
}
