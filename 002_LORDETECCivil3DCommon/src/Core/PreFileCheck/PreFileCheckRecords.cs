using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// The state of a handle the gate recorded at the last run.
    /// </summary>
    public enum PreFileCheckHandleState
    {
        /// <summary>Object has not been changed since the recorded run.</summary>
        Untouched,
        /// <summary>Object has been changed since the recorded run.</summary>
        Modified,
        /// <summary>Object has been erased since the recorded run.</summary>
        Erased,
    }

    /// <summary>
    /// What the recheck has to say about a handle it recorded at the last run.
    /// </summary>
    public enum PreFileCheckRecheckVerdict
    {
        /// <summary>Object is alive, same type, and geometrically unmodified since the recorded run.</summary>
        Present,
        /// <summary>Object has been erased since the recorded run.</summary>
        Gone,
        /// <summary>Any condition outside the present/gone determination.</summary>
        Unknown,
    }
}
