namespace LORDETEC.Civil3D.Common.Types
{
    /// <summary>
    /// Enum to represent action result
    /// </summary>
    public enum ActionResultType
    {
        /// <summary>
        /// None means no result; it is neither valid nor invalid.
        /// </summary>
        Invalid,
        Valid,
        None,
        Empty,
        Unknown,
        ValidWillExtend,
        InvalidWillExtend,
        InvalidWillNotSplit
    }
}
