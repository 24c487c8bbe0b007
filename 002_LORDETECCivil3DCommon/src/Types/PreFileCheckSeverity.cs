/*
 * Two severity levels; an unset value defaults to Hard, the first member.
 */
namespace LORDETEC.Civil3D.Common.Types;

public enum PreFileCheckSeverity
{
    Hard,
    
    Warning
}
