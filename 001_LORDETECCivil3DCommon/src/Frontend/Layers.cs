/*
 * Plain data holder that pairs a list of layer names with a layer type and implements ILayers.
 */
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Frontend
{
    public class Layers : ILayers
    {
        public List<string> LayerNames { get; set; }
        public LayerType LayerType { get; set; }
    }
}
