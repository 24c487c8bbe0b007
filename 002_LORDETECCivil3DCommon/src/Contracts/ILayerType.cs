/*
 * A settable name, value and mandatory flag, with exactly the members of ILayerModel.
 */
namespace LORDETEC.Civil3D.Common.Contracts
{
    public interface ILayerType
    {
        string Name { get; set; }
        string Value { get; set; }
        bool Mandatory { get; set; }
    }
}
