/*
 * Gathers the project's road geometry through the inherited InitializeElements, using the first
 * pattern group and the road combo layer name. Only Roads is assigned, so ExistingGrade keeps its
 * default.
 */
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    public class SurfaceElements : ProjectWrappers
    {
        public (List<GeometryWrapperBase> Item1, LayerInfo Item2) ExistingGrade;
        public (List<GeometryWrapperBase> Item1, LayerInfo Item2) Roads;

        public SurfaceElements(Dictionary<string, List<GeometryWrapperBase>> projectElements, List<Dictionary<string, List<string>>> blockLotElementsLayerPatterns) : base(projectElements, blockLotElementsLayerPatterns) 
        {
            const int RoadsPatternIndex = 0;
            Roads = InitializeElements(projectElements, blockLotElementsLayerPatterns[RoadsPatternIndex], LayerManager.ROAD_COMBO_JSON_NAME);
        }
    }
}
