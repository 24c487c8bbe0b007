// Stand-in for Autodesk.AutoCAD.EditorInput.PromptNumericalOptions, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }

        /// <summary>
        /// The host's numerical options also have AllowZero, which this stub lacks.
        /// </summary>
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool UseDefaultValue { get; set; }
    }
}
