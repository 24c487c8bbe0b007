namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// Owns the exact outcome of the update state machine. The public schedule
    /// method returns these values; callers do not inspect null/bool.
    /// </summary>
    public enum UpdateInstallOutcome
    {
        /// <summary>
        /// Each failure is a distinct value, so callers never need to inspect null or bool results.
        /// </summary>
        Succeeded,
        NoUpdateIdentity,
        AlreadyScheduled,
        Superseded,
        ArtifactMissing,
        NotPrepared,
    }
}
