namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>Publish policy for managed CAD document transactions.</summary>
    public enum CadWorkPolicy
    {
        /// <summary>Publish only while AutoCAD is command-free and dynamic input is inactive.</summary>
        RequireQuiescence,

        /// <summary>
        /// Publish policy for writes that arrive while a graph approval review is holding AutoCAD's prompt state.
        /// </summary>
        GraphApprovalInspection,
    }
}
