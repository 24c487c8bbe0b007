// Stand-in for Autodesk.Civil.DatabaseServices.Alignment (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices
{
    // An alignment keeps its name, description and style (the drawing's to give).
    public class Alignment : Entity
    {
        public Alignment() { }
    }
}
