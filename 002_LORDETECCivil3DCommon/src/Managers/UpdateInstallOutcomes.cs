namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// User-facing text for each install outcome.
    /// </summary>
    public static class UpdateInstallOutcomes
    {
        public static string Describe(UpdateInstallOutcome outcome)
        {
            switch (outcome)
            {
                case UpdateInstallOutcome.Succeeded:
                    return "The update is ready to install.";
                case UpdateInstallOutcome.NoUpdateIdentity:
                    return "No update is known; check for updates first.";
                case UpdateInstallOutcome.AlreadyScheduled:
                    return "An update is already scheduled to install.";
                case UpdateInstallOutcome.Superseded:
                    return "A newer update replaced this one; check for updates again.";
                case UpdateInstallOutcome.ArtifactMissing:
                    return "The downloaded installer is missing; download the update again.";
                case UpdateInstallOutcome.NotPrepared:
                    return "The update has not been downloaded and verified yet.";
                default:
                    return "The update could not be installed (" + outcome + ").";
            }
        }
    }
}
