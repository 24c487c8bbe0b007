// Stand-in for Autodesk.AutoCAD.EditorInput.Keyword, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class Keyword
    {
        public Keyword(string globalName, string localName, string displayName)
        {
            GlobalName = globalName;
            LocalName = localName ?? globalName;
            DisplayName = displayName ?? LocalName;
        }

        public string GlobalName { get; set; }
        public string LocalName { get; set; }
        public string DisplayName { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }
}
