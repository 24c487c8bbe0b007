using System;

namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// Event data for a flag that was restored by undo.
    /// IssueId is an empty string when no issue is bound to the flag.
    /// </summary>
    public sealed class FlagUndoRestoredEventArgs : EventArgs
    {
        /// <summary>
        /// Identifies the issue to re-link the restored flag to; empty rather than null when
        /// unbound.
        /// </summary>
        public string IssueId { get; set; }
        public string FlagId { get; set; }
        /// <summary>
        /// Handle of the edge object the flag marks.
        /// </summary>
        public string EdgeWrapperHandleId { get; set; }
    }
}
