using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Services;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Whether a gated command may proceed, and if not, why.
    /// </summary>
    public enum PreFileCheckGateStatus
    {
        /// <summary>
        /// No BLOCK severity outstanding. Proceed.
        /// </summary>
        Allowed,

        /// <summary>
        /// No check has ever been recorded for this drawing (BRIBERIX.PreFileCheck.v1 absent). Run the check once, then
        /// retry.
        /// </summary>
        NeverRun,

        /// <summary>
        /// The drawing changed (or the rule inputs did) after the recorded check. Rerun the check, then retry.
        /// </summary>
        Stale,

        /// <summary>
        /// Recorded defects of a rule this command cannot pass for; rerunning will not clear them, the drawing must be
        /// fixed.
        /// </summary>
        Blocked,

        /// <summary>
        /// A handle the recorded check captured as a skipped candidate is now alive. Rerun explicitly, then retry.
        /// </summary>
        ScopeExpanded,

        /// <summary>
        /// The recorded check ran, but what is there cannot be read back - a drawing state this plugin cannot inspect,
        /// never a statement about the drawing's geometry.
        /// </summary>
        Indeterminate,
    }

    /// <summary>
    /// Known gate commands, without MVVM coupling. New commands register here only.
    /// </summary>
    public enum GatedCommand
    {
        /// <summary>
        /// Commands that pass through the pre-file check gate; each one is checked separately.
        /// </summary>
        LineWork2D,
        LineWork3D,
        Grading,
    }
}
