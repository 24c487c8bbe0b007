// Stand-in for Autodesk.Civil.DrawingSettings.DrawingUnitType (the host's API), written for this project.
namespace Autodesk.Civil.DrawingSettings
{
    // The linear unit of a Civil drawing.
    public enum DrawingUnitType
    {
        Feet = 0,
        Meters = 1,
    }
}
