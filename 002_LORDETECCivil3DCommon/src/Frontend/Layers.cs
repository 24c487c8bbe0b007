using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Frontend
{
    /// <summary>
    /// Carries a set of layer names together with the kind of layer they belong to.
    /// </summary>
    public class Layers : ILayers
    {
        public List<string> LayerNames { get; set; } // List of layer names

        public LayerType LayerType { get; set; } // Type of layer
    }
}
