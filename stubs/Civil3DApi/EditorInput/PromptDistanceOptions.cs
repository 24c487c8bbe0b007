// Stand-in for Autodesk.AutoCAD.EditorInput.PromptDistanceOptions, written for this project.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptDistanceOptions : PromptNumericalOptions
    {
        private double _defaultValue;

        public PromptDistanceOptions(string message) : base(message) { }

        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public bool Only2d { get; set; }

        // Setting a default makes Enter answer with it.
        public double DefaultValue
        {
            get => _defaultValue;
            set { _defaultValue = value; UseDefaultValue = true; }
        }
    }
}
