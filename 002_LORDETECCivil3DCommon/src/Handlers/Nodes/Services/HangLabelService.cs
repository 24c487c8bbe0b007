using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Services
{
    /// <summary>
    /// Service for handling label operations for hang handler
    /// </summary>
    public class HangLabelService
    {
        private readonly LabelManager _labelManager;
        private readonly LayerManager _layerManager;
        
        public HangLabelService(LabelManager labelManager, LayerManager layerManager)
        {
            _labelManager = labelManager;
            _layerManager = layerManager;
        }
        
        /// <summary>
        /// Draws labels for valid hang errors using FlagHandleId assignment
        /// </summary>
        /// <param name="validHangs">Dictionary mapping parent edges to their error results</param>
        /// <returns>Number of labels successfully created</returns>
        public int DrawLabelsForValidHangs(Dictionary<EdgeWrapperBase, List<OperationResult>> validHangs)
        {
            var addedLabels = 0;
            
            // Process labels based on filtered results, not the checker's dictionary
            foreach (var kvp in validHangs)
            {
                var parentEdge = kvp.Key;
                    
                foreach (var errorResult in kvp.Value)
                {
                    // Get error information from the filtered result
                    if (errorResult.Value is global::Dtos.PointDistanceError errorInfo)
                    {
                        // Skip if already drawn
                        if (!string.IsNullOrEmpty(errorResult.FlagHandleId))
                            continue;
                            
                        var handleId = default(ObjectId);
                        
                        // Underhangs and overhangs get different colours but share the same layer
                        // name.
                        var color = errorInfo.ErrorType == NodeErrorType.Underhang 
                            ? LayerManager.InvalidAdjacentLayerColor 
                            : LayerManager.InvalidSplitLayerColor;

                        // The label is tied to the parent edge's object so it can be traced back
                        // to the line it flags.
                        _labelManager.DrawLabelCircleWithLayer(
                            errorInfo,
                            LayerManager.InvalidAdjacentLayerName,
                            color,
                            out handleId,
                            parentEdge.ObjectId,
                            ProcessType.Nodes
                        );

                        // The handle string is stored on the result, which marks it as drawn for
                        // later passes.
                        errorResult.FlagHandleId = handleId.Handle.ToString();

                        addedLabels++;
                    }
                }
            }
            
            // Counts only the labels drawn in this call, not the results that were skipped.
            return addedLabels;
        }
    }
}
