/*
 * Collects five kinds of invalid-geometry labels from the project's elements, with one inherited
 * InitializeElements call per kind. Each call pairs a pattern group, taken by position from
 * blockLotElementsLayerPatterns, with an invalid-layer name from LayerManager. The matching field
 * receives the resulting geometry list and layer info.
 */
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    public class ErrorLabels : ProjectWrappers
    {
        public (List<GeometryWrapperBase> Item1, LayerInfo Item2) FeatureLines;
        public (List<GeometryWrapperBase> Item1, LayerInfo Item2) Extends;
        public (List<GeometryWrapperBase> Item1, LayerInfo Item2) Splits;
        public (List<GeometryWrapperBase> Item1, LayerInfo Item2) Adjacents;
        public (List<GeometryWrapperBase> Item1, LayerInfo Item2) Overlaps;

        public ErrorLabels(Dictionary<string, List<GeometryWrapperBase>> projectElements, List<Dictionary<string, List<string>>> blockLotElementsLayerPatterns) : base(projectElements, blockLotElementsLayerPatterns) 
        {
            // The pattern groups are read by index, so the caller must pass at least five in this
            // exact order. A shorter list throws ArgumentOutOfRangeException at the first missing
            // index, and a reordered list pairs patterns with the wrong layer.
            const int FeatureLinesPatternIndex = 0;
            const int ExtendsPatternIndex = 1;
            const int SplitsPatternIndex = 2;
            const int AdjacentsPatternIndex = 3;
            const int OverlapsPatternIndex = 4;

            FeatureLines = InitializeElements(projectElements, blockLotElementsLayerPatterns[FeatureLinesPatternIndex], LayerManager.InvalidFeatureLineLayerName);
            Extends = InitializeElements(projectElements, blockLotElementsLayerPatterns[ExtendsPatternIndex], LayerManager.InvalidExtendLayerName);
            Splits = InitializeElements(projectElements, blockLotElementsLayerPatterns[SplitsPatternIndex], LayerManager.InvalidSplitLayerName);
            Adjacents = InitializeElements(projectElements, blockLotElementsLayerPatterns[AdjacentsPatternIndex], LayerManager.InvalidAdjacentLayerName);
            Overlaps = InitializeElements(projectElements, blockLotElementsLayerPatterns[OverlapsPatternIndex], LayerManager.InvalidOverlapLayerName);
        }
    }
}
