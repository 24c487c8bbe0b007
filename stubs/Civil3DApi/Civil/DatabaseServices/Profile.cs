// Stand-in for Autodesk.Civil.DatabaseServices.Profile (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices
{
    // A profile keeps its name, description and style (the drawing's to give).
    public class Profile : Entity
    {
        public Profile() { }
    }
}
