/*
 * Lets the user pick curves, shows the stored process results of the first picked edge in a
 * dialog, and writes the edited results back to every picked edge. Execute converts the selected
 * handles to ObjectIds and rewrites the lot line entry of the layer map with the picked curves'
 * layers. It then runs a GeometryObjectsProcessor over only those curves to obtain edge wrappers.
 * The map passed to the constructor is changed in place, so its owner sees the new entry after
 * Execute runs.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Sentry;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LORDETEC.Civil3D.Common
{
    public class MetadataInspector : IExecuteCommand
    {
        private Dictionary<string, List<LayerModel>> _layerNames;

        public MetadataInspector
            (Dictionary<string, List<LayerModel>> layerNames)
        {
            _layerNames = layerNames;
        }

        public void Execute()
        {
            SelectionFilter _curveSelectionFilter = new SelectionFilter(SelectionFilterTypedValues.CurvesTypedValues());
            var promptCurveSelection = new EditorPrompt<List<long>>
                ("Select block lot elements (ex: curb, rw, lot lines ...)",
                "",
                true,
                new List<SelectionFilter>() { _curveSelectionFilter });
            // Each long returned by the prompt is turned back into a Handle and looked up in the
            // active drawing's database.
            var processingCurveObjectIds = promptCurveSelection.GetValue().Select(handle => DocumentManager.ActiveDocument.Database.GetObjectId(false, new Handle(handle), 0)).ToList();
            // Only the first id is checked against ObjectId.Null. An empty selection ends the
            // command without showing a dialog.
            if (processingCurveObjectIds.Count > 0 && processingCurveObjectIds[0] != ObjectId.Null)
            {
                // The picked curves' own layers are mapped as lot lines, the edges that carry the
                // stored results.
                using (var tr = DocumentManager.ActiveDocument.Database.TransactionManager.StartOpenCloseTransaction())
                    _layerNames[LayerManager.LOTLINE_JSON_NAME] = processingCurveObjectIds.Select(id => new LayerModel(LayerManager.LOTLINE_JSON_NAME, ((Entity)tr.GetObject(id, OpenMode.ForRead)).Layer)).ToList();
                var blockEdgesProcessor = new GeometryObjectsProcessor(
                DocumentManager.ActiveDocument,
                _layerNames,
                null,
                processingCurveObjectIds,
                false
                );
                if (blockEdgesProcessor.CanProcess)
                {
                    var geometryWrappers = new List<EdgeWrapperBase>();
                    blockEdgesProcessor.ExecuteAction();
                    // Edges without Attributes are dropped, so every edge passed on has results to
                    // show and to write.
                    if (blockEdgesProcessor.Edges.Values != null)
                        foreach (var geometries in blockEdgesProcessor.Edges.Values)
                            geometryWrappers.AddRange(geometries.OfType<EdgeWrapperBase>().Where(e => e.Attributes != null));

                    if (geometryWrappers.Count > 0)
                    {
                        // The dialog is filled from the first edge's stored results only. Its edited values are
                        // then written to all collected edges.
                        var firstEdge = geometryWrappers[0];
                        // GetDxData is called on the first edge only. The other edges keep
                        // whatever ProcessAttributes they already hold until UpdateAllEdges
                        // replaces them.
                        firstEdge.Attributes.GetDxData();
                        var firstEdgeAttributes = CreateAttributeModels(firstEdge);

                        var viewModel = new MetadataInspectorViewModel(new ObservableCollection<AttributeModel>(firstEdgeAttributes));
                        MetadataInspectorView metadataInspectorView = new MetadataInspectorView(viewModel);
                        metadataInspectorView.ShowDialog();

                        // Nothing is written back when the dialog is canceled.
                        if(!metadataInspectorView.Canceled)
                        {
                            var processResults = metadataInspectorView.ProcessResults;
                            UpdateAllEdges(geometryWrappers, processResults);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fresh models are built, so edits in the dialog do not change the edge's OperationResult
        /// objects. The ProcessType text fills both ProcessType and Name.
        /// </summary>
        private List<AttributeModel> CreateAttributeModels(EdgeWrapperBase edge)
        {
            // Create AttributeModel instances that are independent per edge
            return edge.Attributes.ProcessAttributes.Select(pa => new AttributeModel()
            {
                ProcessType = pa.ProcessType.ToString(),
                Name = pa.ProcessType.ToString(),
                SelectedValidity = pa.ActionResultType
            }).ToList();
        }

        private void UpdateAllEdges(List<EdgeWrapperBase> edges, List<OperationResult> updatedProcessResults)
        {
            foreach (var edge in edges)
            {
                for (int i = 0; i < edge.Attributes.ProcessAttributes.Count; i++)
                {
                    // Results are matched by index, not by ProcessType. Example: an edge with
                    // three entries and two returned results takes results 0 and 1 and sets entry
                    // 2 to Unknown. A null or empty list, or one whose first item is null, sets
                    // every entry to Unknown.
                    edge.Attributes.ProcessAttributes[i] = new OperationResult(edge.Attributes.ProcessAttributes[i].ProcessType) { ActionResultType = updatedProcessResults?.FirstOrDefault() != null && i < updatedProcessResults.Count ? updatedProcessResults[i].ActionResultType : ActionResultType.Unknown};
                }

                // Each edge is written back once, after all of its entries have been replaced.
                edge.Attributes.SetDxData();
            }
        }
    }
}
