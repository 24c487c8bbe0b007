/*
 * Defines enums for wizard command entry, adding or replacing a tab, and the action after removal.
 */
namespace LORDETEC.Civil3D.Common
{
    internal enum WizardCommandEntry
    {
        Interactive,
        SkipPrerequisites,
        RunWork,
    }

    public enum TabOperationKind
    {
        Add,
        Replace
    }

    public enum PostRemovalKind
    {
        HidePalette,
        ActivateTab
    }
}
