namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// Messages for the outcomes of an update download or install, shown to the user when the
    /// install does not go ahead.
    /// </summary>
    public static class UpdateInstallOutcomes
    {
        public static string Describe(UpdateInstallOutcome outcome)
        {
            switch (outcome)
            {
                // Succeeded is listed too, so every outcome maps to some text.
                case UpdateInstallOutcome.Succeeded:
                    return "The update was installed.";
                case UpdateInstallOutcome.NoUpdateIdentity:
                    return "No update is known. Check for updates first.";
                case UpdateInstallOutcome.AlreadyScheduled:
                    return "An update is already scheduled to install.";
                case UpdateInstallOutcome.Superseded:
                    return "A newer update was published meanwhile. Check for updates again.";
                case UpdateInstallOutcome.ArtifactMissing:
                    return "The downloaded installer is missing. Download the update again.";
                case UpdateInstallOutcome.NotPrepared:
                    return "The update has not been downloaded yet.";
                // An outcome with no message of its own shows its enum name, for example "The
                // update did not install: X." for a member named X.
                default:
                    return "The update did not install: " + outcome + ".";
            }
        }
    }
}
