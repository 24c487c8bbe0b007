// Stand-in for Autodesk.AutoCAD.EditorInput.Keyword, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class Keyword
    {
        internal Keyword(string globalName, string localName, string displayName)
        {
            GlobalName = globalName;
            LocalName = localName;
            DisplayName = displayName;
        }

        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
    }
}
