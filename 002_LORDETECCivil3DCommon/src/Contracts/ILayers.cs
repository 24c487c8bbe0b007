/*
 * Pairs a settable list of layer name strings with a single settable LayerType.
 */
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Contracts
{
    internal interface ILayers
    {
        List<string> LayerNames { get; set; }
        LayerType LayerType { get; set; }
    }
}
