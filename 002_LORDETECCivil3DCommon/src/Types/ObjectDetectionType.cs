/*
 * Two-state detection flag; an unset value defaults to None, the first member.
 */
namespace LORDETEC.Civil3D.Common.Types;
public enum ObjectDetectionType
{
    None,

    Detected    
}
