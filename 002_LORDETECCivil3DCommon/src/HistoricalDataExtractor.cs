/*
 * Exports corridor-based geometry history to a JSON file. Execute first finds every corridor and
 * collects the distinct feature-line code names across them. It then lets the user pick from those
 * names in a dialog. It gathers all drawing object ids plus the corridor ids and passes them, with
 * the picked layers, to a second processor. That processor's edges are serialized to the given
 * path.
 */
namespace LORDETEC.Civil3D.Common
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.Civil.DatabaseServices;
    using Dtos;
    using Common;
    using Common.Contracts;
    
    using Loggers;
    using Microsoft.Win32.SafeHandles;
    using MVVM;
    using MVVM.Models;
    using System.Collections.Generic;
    using System.Linq;
    using Exception = System.Exception;
    using Types;
    
    public class HistoricalDataExtractor: IExecuteCommand
    {
        private Document _document;
        private readonly string _jsonPath;
        public HistoricalDataExtractor(Document document, string jsonPath)
        {
            _document = document;
            _jsonPath = jsonPath;
        }
        /// <summary>
        /// Uses the document's current top transaction, so a transaction must already be open. It
        /// returns without writing anything when the user cancels the dialog or the select-all
        /// prompt doesn't return OK.
        /// </summary>
        public void Execute()
        {
            var transaction = _document.TransactionManager.TopTransaction;
            var blockTable = transaction.GetObject(_document.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
            var br = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var processor = new Converters.GeometryHistoricalDataProcessor();
            processor.GetAllCorridors();
            var _corridors = processor.AllCorridors;
            // Each corridor yields its feature-line code names, and Distinct collapses names
            // shared by several corridors. For example, two corridors that both have codes Top and
            // Datum give a list of two names.
            var layerNameList = (from ObjectId corridorId in processor.AllCorridors
                select (new CorridorWrapper(corridorId))).ToList().SelectMany((corridorWrapper) =>
            {
                return corridorWrapper.GetCorridorFeatureLineCollectionCodeNames(transaction);

            }).Distinct().ToList();
            var layerModelList = new List<LayerModel>();
            foreach(var layerName in layerNameList)
            {
                layerModelList.Add(new LayerModel(layerName));
            }
            var layerWindow = new LayerNameReviewView(layerModelList);
            layerWindow.ShowDialog();
            if (layerWindow.Cancelled)
            {
                return;
            }
            var layerTableModel = layerWindow.ViewModel.SelectedLayers;
            var selSetPrmpt = _document.Editor.SelectAll();
            if (selSetPrmpt.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                ObjectId[] ids = selSetPrmpt.Value.GetObjectIds();
                ObjectId[] ids2;
                // The merged array lists the selected ids first, then the corridor ids. For
                // example, 5 selected ids and 2 corridors give 7 entries, with the corridors at
                // index 5 and 6. With no corridors, the selection array is used as is.
                if (processor.AllCorridors.Count > 0)
                {
                    ids2 = new ObjectId[ids.Length + _corridors.Count];
                    for (var i = 0; i < ids.Length; i++)
                    {
                        ids2[i] = ids[i];
                    }
                    for (var j = 0; j < _corridors.Count; j++)
                    {
                        ids2[ids.Length + j] = _corridors[j];
                    }
                }
                else
                {
                    ids2 = ids;
                }
                // The processor groups the gathered ids by the chosen layers; the one made above only found the corridors.
                processor = new Converters.GeometryHistoricalDataProcessor(_document, layerTableModel.AllSelectedLayers, null, ids2);
                if (processor.CanExtract)
                {
                    // The callback serializes the processor's Edges dictionary, splitting
                    // _jsonPath into file name and folder for JsonServices. It captures processor,
                    // which now refers to the second instance.
                    processor.ProcessGeometryHistoricalData(() =>
                    {
                        var gfl = new GradingFeatureLineData();
                        var serializationObject = new JsonServices<Dictionary<string, List<SimplifiedEdgeWrapperBase>>>(_document.Editor,
                                Path.GetFileName(_jsonPath), Path.GetDirectoryName(_jsonPath), processor.Edges, gfl, JsonServiceProcessType.Serialize);
                        serializationObject.Execute();
                    });

                }
            }
        }
    }
    
}
