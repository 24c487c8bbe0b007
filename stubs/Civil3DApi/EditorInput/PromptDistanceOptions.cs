// Stand-in for Autodesk.AutoCAD.EditorInput.PromptDistanceOptions, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptDistanceOptions : PromptNumericalOptions
    {
        private double _defaultValue;

        public PromptDistanceOptions(string message) : base(message) { }

        // Setting a default makes Enter answer with it.
        public double DefaultValue
        {
            get => _defaultValue;
            set { _defaultValue = value; UseDefaultValue = true; }
        }
    }
}
