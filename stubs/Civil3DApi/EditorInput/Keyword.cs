// Stand-in for Autodesk.AutoCAD.EditorInput.Keyword, written for this project.
namespace Autodesk.AutoCAD.EditorInput
{
    public class Keyword
    {
        internal Keyword(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }
}
