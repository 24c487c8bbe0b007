/*
 * LayerInfo pairs a layer type name with its pattern list and reports whether it counts as
 * detected. ProjectWrappers is a base for classes that build BlockLotElementsStructure values.
 * InitializeElements looks up the pattern list for one layer type. When it finds one, it returns
 * the matching wrapped objects with a LayerInfo and sets CanExecute.
 */
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Collections.Generic;
using Dtos;

namespace LORDETEC.Civil3D.Common.Dtos
{
    public class LayerInfo : System.Data.SqlTypes.INullable
    {
        public List<string> Pattern;
        public string Name;
        public ObjectDetectionType Detection 
        { 
            get 
            { 
                // Detected only when Pattern is non-null and non-empty and Name is non-empty;
                // otherwise None.
                return (Pattern != null && Pattern.Count > 0 && !string.IsNullOrEmpty(Name)) ? ObjectDetectionType.Detected : ObjectDetectionType.None; 
            } 
        }
        /// <summary>
        /// Always reports not null, whatever the fields hold.
        /// </summary>
        public bool IsNull { get => false; }
        public LayerInfo(List<string> pattern) { Pattern = pattern; }

    }

    public abstract class ProjectWrappers
    {
        Dictionary<string, List<GeometryWrapperBase>> projectElements;
        List<Dictionary<string, List<string>>> blockLotElementsLayerPatterns;
        public bool CanExecute { get; set; }
        protected ProjectWrappers(
            Dictionary<string, List<GeometryWrapperBase>> projectElements,
            List<Dictionary<string, List<string>>> blockLotElementsLayerPatterns
        ) {
            this.projectElements = projectElements;
            this.blockLotElementsLayerPatterns = blockLotElementsLayerPatterns;
        }
        protected BlockLotElementsStructure InitializeElements(
            Dictionary<string, List<GeometryWrapperBase>> projectElements,
            Dictionary<string, List<string>> patternsByType,
            string layerType
        ) {
            BlockLotElementsStructure blockLotElementsStructure = new BlockLotElementsStructure();

            // On a missing key, an empty default structure is returned and CanExecute keeps its
            // value, so a true from an earlier call is not reset here.
            if (patternsByType.TryGetValue(layerType, out var pattern))
            {
                LayerInfo layerInfo = new LayerInfo(pattern);
                layerInfo.Name = layerType;
                // Objects come from the projectElements argument, not from the field the
                // constructor stored.
                List<GeometryWrapperBase> objects = projectElements.GetObjectsByLayerTypeFromDictionary(layerType);
                CanExecute = true;
                return new BlockLotElementsStructure(objects, layerInfo);
            }

            return blockLotElementsStructure;
        }
    }


}
