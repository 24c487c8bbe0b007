/*
 * Kinds of edge change; Unknown is zero and the default, followed by broad categories and then
 * specific edit events.
 */
namespace LORDETEC.Civil3D.Common.Types
{
    public enum EdgeModificationType
    {
        Unknown,
        Properties,
        Nodes,
        Geometry,

        // Extra Types
        Modified,
        Erased,
        Extended,
        Filleted,
        Trimmed,
        EndpointsChanged,
        Deleted,
        Undo,
        Redo
    }
}
