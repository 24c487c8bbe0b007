// Stand-in for Autodesk.Civil.DatabaseServices.Styles.SurfaceStyle (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    // Its display components (border, triangles, boundary, ...) in the model view.
    public class SurfaceStyle : StyleBase
    {
        public SurfaceStyle() { }

        public DisplayStyle GetDisplayStyleModel(SurfaceDisplayStyleType type) => new DisplayStyle(this, "model." + type);
    }
}
