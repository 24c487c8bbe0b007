// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Filters.Filter), written for this project.
// The plug-in names this namespace in using directives and calls nothing in it; this base type makes it exist.
namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    public abstract class Filter : DBObject
    {
    }
}
