/*
 * Settable name, value and mandatory flag implementing ILayerType, with no logic.
 */
using LORDETEC.Civil3D.Common.Contracts;


namespace LORDETEC.Civil3D.Common.Dtos
{
    public class LayerType : ILayerType
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool Mandatory { get; set; }
    }
}
