// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.FindFileHint), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FindFileHint
    {
        Default = 0,
        FontFile = 1,
        CompiledShapeFile = 2,
        TrueTypeFontFile = 3,
        EmbeddedImageFile = 4,
        XRefDrawing = 5,
        PatternFile = 6,
    }
}
