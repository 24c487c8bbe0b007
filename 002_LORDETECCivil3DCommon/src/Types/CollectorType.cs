/*
 * Two collector kinds; Surface is zero and so is the default value.
 */
namespace LORDETEC.Civil3D.Common.Types
{
    public enum CollectorType
    {
        Surface,
        TypedValues
    }
}
