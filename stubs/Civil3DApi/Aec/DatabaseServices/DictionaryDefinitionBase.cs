// Stand-in for the host's API (Autodesk.Aec.DatabaseServices.DictionaryDefinitionBase), written for this project.
// The plug-in names this namespace in using directives and calls nothing in it; this type makes it exist.
namespace Autodesk.Aec.DatabaseServices
{
    public abstract class DictionaryDefinitionBase
    {
    }
}
