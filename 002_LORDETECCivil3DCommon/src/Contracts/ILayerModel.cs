/*
 * A settable name, value and mandatory flag; the same members as ILayerType.
 */
namespace LORDETEC.Civil3D.Common.Contracts
{
    public interface ILayerModel
    {
        string Name { get; set; }
        string Value { get; set; }
        bool Mandatory { get; set; }
    }
}
