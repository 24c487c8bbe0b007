// Stand-in for Autodesk.AutoCAD.EditorInput.PromptCornerOptions, written for this project.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptCornerOptions : PromptEditorOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message)
        {
            BasePoint = basePoint;
        }

        public Point3d BasePoint { get; set; }
        public bool AllowNone { get; set; }
        public bool UseDashedLine { get; set; }
    }
}
