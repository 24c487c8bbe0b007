/*
 * Collects Civil 3D TIN surfaces in two ways. An instance groups surface wrappers into a
 * caller-owned dictionary keyed by layer name, and it remembers handles so each surface is added
 * once until Cleanup clears them. The static method walks every surface id in the active Civil
 * document inside the caller's open transaction. It returns layer-and-name models and reports
 * progress through GradingFeatureLinesLogger.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Constants;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Processors
{
    public class SurfaceProcessor
    {
        private const int BATCH_SIZE = 50;
        private const int LOG_FREQUENCY = 100;
        /// <summary>
        /// Shared across ProcessSurface calls; reusing one instance for another pass needs Cleanup
        /// in between, or surfaces seen earlier are skipped.
        /// </summary>
        private readonly HashSet<string> _processedSurfaceHandles = new HashSet<string>();

        public void ProcessSurface(DBObject surfaceObject, Dictionary<string, List<GeometryWrapperBase>> surfaces, string jsonLayerName = null)
        {
            var tinSurface = surfaceObject as TinSurface;
            if (tinSurface == null) return;

            var handleStr = tinSurface.Handle.ToString();
            if (_processedSurfaceHandles.Contains(handleStr)) return;
            // The handle is recorded before the validity check below, so a surface rejected there
            // is not retried by later calls.
            _processedSurfaceHandles.Add(handleStr);

            var surfaceWrapper = new SurfaceWrapper(tinSurface);
            if (surfaceWrapper?.ObjectId.IsNull == true || surfaceWrapper?.ObjectId.IsErased == true || surfaceWrapper?.ObjectId.IsValid == false)
                return;

            // The grouping key is jsonLayerName when given, otherwise the surface's own name; a
            // list is created on first use of a key.
            string layerKey = jsonLayerName ?? tinSurface.Name;
            if (!surfaces.TryGetValue(layerKey, out var surfaceList))
            {
                surfaceList = new List<GeometryWrapperBase>();
                surfaces[layerKey] = surfaceList;
            }
            surfaceList.Add(surfaceWrapper);
        }

        public static List<LayerModel> GetAllSurfacesLayerNames()
        {
            var layerSet = new HashSet<LayerModel>();
            // Uses the document's current top transaction and opens none itself, so callers must
            // have a transaction started before GetObject is called on it.
            Transaction trans = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            
            ObjectIdCollection surfaceIds = CivilApplication.ActiveDocument.GetSurfaceIds();
            
            // Initialize StringBuilder to collect logs
            System.Text.StringBuilder logBuilder = new System.Text.StringBuilder();
            int count = 0;

            // Convert ObjectIdCollection to List for batching
            var surfaceIdList = new List<ObjectId>(surfaceIds.Count);
            foreach (ObjectId id in surfaceIds)
            {
                surfaceIdList.Add(id);
            }

            // Process in batches
            for (int batch = 0; batch < surfaceIdList.Count; batch += BATCH_SIZE)
            {
                // Batching only slices the id list into groups of 50, and every read goes through
                // the same transaction.
                var batchIds = surfaceIdList.GetRange(
                    batch, 
                    Math.Min(BATCH_SIZE, surfaceIdList.Count - batch)
                );

                foreach (ObjectId id in batchIds)
                {
                    // Counts every id, including ones that are not TIN surfaces.
                    count++;
                    TinSurface surface = trans.GetObject(id, OpenMode.ForRead) as TinSurface;
                    if (surface == null) continue;

                    if (!string.IsNullOrEmpty(surface.Layer))
                    {
                        layerSet.Add(new LayerModel(surface.Layer, surface.Name));
                    }

                    // Collect log entry instead of direct logging
                    if (count % LOG_FREQUENCY == 0)
                    {
                        // Log accumulated entries periodically
                        if (logBuilder.Length > 0)
                        {
                            GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                            logBuilder.Clear();
                        }
                        // Progress text lags by one interval. With 250 ids, "Processed 100" is
                        // appended at 100 and logged at 200, when "Processed 200" is appended, and
                        // that last line is logged after the loop.
                        logBuilder.AppendLine($"Processed {count} surfaces");
                    }
                }
            }

            // Log any remaining entries
            if (logBuilder.Length > 0)
            {
                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
            }

            // Returned in set order, which is not defined; surfaces with empty layer names were
            // skipped.
            return new List<LayerModel>(layerSet);
        }

        public void Cleanup()
        {
            _processedSurfaceHandles.Clear();
        }
    }
} 
