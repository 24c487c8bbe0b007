/*
 * Outcomes of an update install attempt, from success to a missing identity or artifact.
 */
namespace LORDETEC.Civil3D.Common.Managers;

public enum UpdateInstallOutcome
{
    Succeeded,
    NoUpdateIdentity,
    AlreadyScheduled,
    Superseded,
    ArtifactMissing,
    NotPrepared
}
