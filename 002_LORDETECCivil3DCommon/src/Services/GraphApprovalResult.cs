namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// The user's answer to a graph approval review.
    /// </summary>
    public enum GraphApprovalResult
    {
        /// <summary>
        /// Cancelled is the only alternative to approval.
        /// </summary>
        Approved,
        Cancelled,
    }
}
