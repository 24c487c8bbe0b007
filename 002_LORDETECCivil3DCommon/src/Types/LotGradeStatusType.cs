/*
 * Two grade states with explicit values; an unset field defaults to None.
 */
namespace LORDETEC.Civil3D.Common.Types;


public enum LotGradeStatusType
{
    None = 0,

    Graded = 1
}
