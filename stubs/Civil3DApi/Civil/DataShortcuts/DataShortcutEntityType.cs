// Stand-in for Autodesk.Civil.DataShortcuts.DataShortcutEntityType (the host's API), written for this project.
namespace Autodesk.Civil.DataShortcuts
{
    // The kinds of object a data shortcut can refer to.
    public enum DataShortcutEntityType
    {
        Surface = 0,
        Alignment = 1,
        Profile = 2,
        PipeNetwork = 3,
        ViewFrameGroup = 4,
        Corridor = 5,
    }
}
