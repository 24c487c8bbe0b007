/*
 * Three lot line roles; Central is first, so an unset value defaults to Central.
 */
namespace LORDETEC.Civil3D.Common.Types;

public enum LotLineType
{
    Central,

    Side,

    None
}
