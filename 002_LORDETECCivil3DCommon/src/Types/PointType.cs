namespace LORDETEC.Civil3D.Common.Types;

public enum PointType
{
    /// <summary>
    /// OnCurve is zero and therefore the default value.
    /// </summary>
    OnCurve,


    OnExtendedCurve,

    /// <summary>
    /// The intersection is the end point of the other curve.
    /// </summary>
    EndPoint
}
