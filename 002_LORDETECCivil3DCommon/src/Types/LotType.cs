/*
 * Six lot types; A is first, so an unset value defaults to A.
 */
namespace LORDETEC.Civil3D.Common.Types;

public enum LotType
{ 
    A,

    B,
    
    C,
    
    AB,
    
    AC,
    
    BC
}
