using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Processors;

using System;
using System.Collections.Generic;
using System.Linq;
using AcApp = Autodesk.AutoCAD.ApplicationServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
namespace LORDETEC.Civil3D.Common.Converters
{
    internal class GeometryHistoricalDataProcessor : GeometryProcessorBase
    {
        // Dictionary to store historical objects keyed by layer name
        private readonly Dictionary<string, ObjectIdCollection> _historicalObjects;
        // Each curve found inside a block: its insert and the insert's transform.
        private readonly Dictionary<ObjectId, (ObjectId insert, Matrix3d toWorld)> _blockCurveInserts = new Dictionary<ObjectId, (ObjectId, Matrix3d)>();
        /// <summary>
        /// This is false when no selected object matched a selected layer and no corridor was
        /// selected.
        /// </summary>
        public bool CanExtract => _historicalObjects.Any();
        public Dictionary<string, List<LayerModel>> SelectedLayers { get; set; } = null;

        // Constructor to initialize the processor and retrieve historical data
        public GeometryHistoricalDataProcessor(AcApp.Document doc, Dictionary<string, List<LayerModel>> selectedLayers, Site selectedSite, ObjectId[] objectIds)
            : base(doc, selectedLayers, selectedSite, false)
        {
            // This stores the same dictionary instance the base class received; it is not a copy.
            SelectedLayers = selectedLayers;

            // Get the dictionary of historical data objects during initialization
            _historicalObjects = GetHistoricalDataLayerNameObjectIdsDictionary(_doc, objectIds, selectedLayers);
        }

        // Parameterless constructor
        public GeometryHistoricalDataProcessor()
        { }

        // Method to extract and transform geometry data
        internal void ProcessGeometryHistoricalData(Action completionCallback)
        {
            try
            {
                bool isSite = false; // Initialize the isSite variable
                bool isSameSite = false; // Initialize the isSameSite variable

                // The same transaction is used for every object in this pass.
                Transaction tr = _doc.TransactionManager.TopTransaction;

                foreach (var kvp in _historicalObjects)
                {
                    string layerName = kvp.Key;
                    ObjectIdCollection objIdCollection = kvp.Value;

                    // Process the historical object IDs as needed
                    foreach (ObjectId objId in objIdCollection)
                    {
                        // This needs an open top transaction. It is also used by
                        // GetHistoricalDataLayerNameObjectIdsDictionary during construction, so
                        // both steps must run inside a caller's transaction.
                        DBObject dBObj = tr.GetObject(objId, OpenMode.ForRead);

                        // Check if dBObj is a Corridor
                        if (objId.ObjectClass == RXObject.GetClass(typeof(Corridor)))
                        {
                            ProcessCorridor(dBObj, layerName);
                        }

                        // Special handling for Curve objects
                        if (dBObj is Curve curve && objId.ObjectClass.Name != "AeccDbGrading")
                        {
                            if (_blockCurveInserts.TryGetValue(objId, out var insert))
                            {
                                // A curve inside a block is processed where its insert puts it, as
                                // ProcessBlockReference does.
                                var worldCurve = (Curve)curve.Clone();
                                worldCurve.TransformBy(insert.toWorld);
                                CurveProcessor.ProcessCurve(worldCurve, _edges, isSite, layerName, null,
                                    new BlockExtractContext { TopLevelBlockInsertObjectId = insert.insert, DefinitionCurveObjectId = objId, DefinitionToWorld = insert.toWorld });
                                CurveProcessor.ReleaseTransientBlockExtractHostCurve(worldCurve, _edges);
                            }
                            else
                            {
                                ProcessCurve(curve, isSite, layerName, null); // Pass layerName for context
                            }
                        }
                        else if (dBObj is BlockReference blockRef)
                        {
                            // isSite and isSameSite are always false in this pass.
                            ProcessBlockReference(tr, blockRef, isSite, isSameSite, layerName); // Pass layerName for context
                        }
                    }
                }
                // Invoke the completion callback
                completionCallback?.Invoke();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Debug("\nHistorical data processing failed: {0}\n", ex.Message);
                throw;
            }
        }

        // Method to retrieve and return a dictionary of historical objects keyed by layer name
        private Dictionary<string, ObjectIdCollection> GetHistoricalDataLayerNameObjectIdsDictionary(AcApp.Document doc, ObjectId[] objectIds, Dictionary<string, List<LayerModel>> selectedLayers)
        {
            var historicalObjects = new Dictionary<string, ObjectIdCollection>();
            var keys = new List<string>();

            // Add each selected layer key to the keys list
            foreach (string key in selectedLayers.Keys.ToList())
            {
                keys.Add(key);
            }

            // Process the selected object IDs
            foreach (ObjectId objectId in objectIds)
            {
                // Null IDs can appear in the selection array and are skipped before any open is
                // tried.
                if (objectId == ObjectId.Null) continue;

                var obj = doc.TransactionManager.TopTransaction.GetObject(objectId, OpenMode.ForRead);

                if (obj == null) continue;

                // Define the RXClass for different entity types
                RXClass curveClass = RXObject.GetClass(typeof(Curve));
                RXClass civilEntityClass = RXObject.GetClass(typeof(Autodesk.Civil.DatabaseServices.Entity));
                RXClass lineClass = RXObject.GetClass(typeof(Line));
                RXClass polylineClass = RXObject.GetClass(typeof(Polyline));
                RXClass arcClass = RXObject.GetClass(typeof(Arc));
                RXClass polyline3DClass = RXObject.GetClass(typeof(Polyline3d));
                RXClass featureLineClass = RXClass.GetClass(typeof(FeatureLine));
                RXClass blockReferenceClass = RXObject.GetClass(typeof(BlockReference));
                RXClass corridorClass = RXObject.GetClass(typeof(Corridor));

                // Check if the retrieved object's object class is a Curve, Line, Polyline, Arc, Polyline3d, or BlockReference (for Surfaces and COGOPoints)
                if (((objectId.ObjectClass.IsDerivedFrom(curveClass) && !objectId.ObjectClass.IsDerivedFrom(civilEntityClass)) ||
                    objectId.ObjectClass == lineClass ||
                    objectId.ObjectClass == polylineClass ||
                    objectId.ObjectClass == arcClass ||
                    objectId.ObjectClass == polyline3DClass ||
                    objectId.ObjectClass.IsDerivedFrom(featureLineClass) ||
                    objectId.ObjectClass == blockReferenceClass || // Handle block references
                    objectId.ObjectClass == corridorClass)) // Handle corridors
                {
                    var entity = obj as Entity;

                    // The variable name smartSurface reflects the intent that block references
                    // carry surface or COGO point geometry. Any block reference on any layer takes
                    // this path; the block's own layer is never checked.
                    if (entity is BlockReference smartSurface)
                    {
                        // Open the block definition
                        var blockTableRecord = (BlockTableRecord)doc.TransactionManager.TopTransaction.GetObject(
                            smartSurface.BlockTableRecord,
                            OpenMode.ForRead);

                        // Get the block's transformation matrix
                        var blockTransform = smartSurface.BlockTransform;

                        foreach (ObjectId subEntityId in blockTableRecord)
                        {
                            // Open sub-entity
                            var subEntity = doc.TransactionManager.TopTransaction.GetObject(subEntityId, OpenMode.ForRead);

                            // Only curves inside the block definition are collected; other
                            // sub-entity types such as text and nested blocks are skipped.
                            if (subEntity is Curve subCurve) // Handle only Curves
                            {
                                // Check if the transformation is not an identity matrix
                                if (blockTransform != Matrix3d.Identity)
                                {
                                    // Clone the curve to apply the transformation
                                    subCurve = subCurve.Clone() as Curve;
                                    subCurve.TransformBy(blockTransform); // Apply the transformation
                                }

                                // Check if the curve's layer name is in the selected layers
                                if (selectedLayers.TryGetValue(subCurve.Layer, out var layerNames))
                                {
                                    foreach (var layerName in layerNames)
                                    {
                                        GradingFeatureLinesLogger.Debug("\nEntity {0} of type {1} found on layer {2}, of json name {3}\n",
                                            subEntity.ObjectId.Handle,
                                            subEntity.GetType().Name,
                                            layerName.Value,
                                            layerName.Name
                                        );

                                        // Initialize the collection if it doesn't exist
                                        if (!historicalObjects.ContainsKey(layerName.Name))
                                        {
                                            // The group is created on first use, so a selected
                                            // layer with no matching objects never gets a key.
                                            historicalObjects[layerName.Name] = new ObjectIdCollection();
                                        }

                                        // Add the object ID if it is not already in the collection
                                        if (!historicalObjects[layerName.Name].Contains(subEntity.ObjectId))
                                        {
                                            // The sub-entity's ID is stored rather than the block
                                            // reference's ID, with its insert and the insertion
                                            // transform that processing applies to it.
                                            historicalObjects[layerName.Name].Add(subEntity.ObjectId);
                                            _blockCurveInserts[subEntity.ObjectId] = (smartSurface.ObjectId, blockTransform);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (entity is Corridor corridor)
                    {
                        string layerName1 = entity.Layer;

                        // Corridors on a selected layer are grouped like other entities, under
                        // each mapped name.
                        if (selectedLayers.TryGetValue(layerName1, out var layerNames))
                        {
                            foreach (var layerName in layerNames)
                            {
                                GradingFeatureLinesLogger.Debug("\nEntity {0} of type {1} found on layer {2}, of json name {3}\n",
                                    objectId.Handle,
                                    obj.GetType().Name,
                                    layerName.Value,
                                    layerName.Name
                                );

                                // Initialize the collection if it doesn't exist
                                if (!historicalObjects.ContainsKey(layerName.Name))
                                {
                                    historicalObjects[layerName.Name] = new ObjectIdCollection();
                                }

                                // Add the object ID if it is not already in the collection
                                if (!historicalObjects[layerName.Name].Contains(objectId))
                                {
                                    historicalObjects[layerName.Name].Add(objectId);
                                }
                            }
                        }
                        else
                        {
                            // A corridor on an unselected layer is still collected, under the
                            // fixed group "Corridor". A corridor selection therefore always makes
                            // CanExtract true.
                            var layerName = new LayerModel("Corridor");

                            layerName.Name = "Corridor";

                            GradingFeatureLinesLogger.Debug("\nEntity {0} of type {1} found on layer {2}, of json name {3}\n",
                                    objectId.Handle,
                                    obj.GetType().Name,
                                    layerName.Name,
                                    layerName.Value
                                );

                            // Initialize the collection if it doesn't exist
                            if (!historicalObjects.ContainsKey(layerName.Name))
                            {
                                historicalObjects[layerName.Name] = new ObjectIdCollection();
                            }

                            // Add the object ID if it is not already in the collection
                            if (!historicalObjects[layerName.Name].Contains(objectId))
                            {
                                historicalObjects[layerName.Name].Add(objectId);
                            }
                        }
                    }
                    else
                    {
                        // This handles lines, polylines, arcs, 3D polylines and feature lines. An
                        // entity whose layer is not in selectedLayers is dropped.
                        string layerName1 = entity.Layer;

                        if (selectedLayers.TryGetValue(layerName1, out var layerNames))
                        {
                            foreach (var layerName in layerNames)
                            {
                                GradingFeatureLinesLogger.Debug("\nEntity {0} of type {1} found on layer {2}, of json name {3}\n",
                                    objectId.Handle,
                                    obj.GetType().Name,
                                    layerName.Name,
                                    layerName.Value
                                );

                                // Initialize the collection if it doesn't exist
                                if (!historicalObjects.ContainsKey(layerName.Name))
                                {
                                    historicalObjects[layerName.Name] = new ObjectIdCollection();
                                }

                                // Add the object ID if it is not already in the collection
                                if (!historicalObjects[layerName.Name].Contains(objectId))
                                {
                                    historicalObjects[layerName.Name].Add(objectId);
                                }
                            }
                        }
                    }
                }
            }

            // The result is keyed by LayerModel.Name, not by the drawing layer name.
            return historicalObjects;
        }
    }
}
