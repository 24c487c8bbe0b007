using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Text;

namespace LORDETEC.Civil3D.Common.Processors
{
    /// <summary>
    /// Processes surface objects
    /// </summary>
    public class SurfaceProcessor
    {
        #region Performance Constants
        /// <summary>
        /// Surfaces are read in slices of this many ids; each slice is still read inside the same
        /// top transaction.
        /// </summary>
        private const int BATCH_SIZE = 50;
        /// <summary>
        /// A progress line is buffered once every this many surfaces, so 250 surfaces give lines at
        /// 100 and 200.
        /// </summary>
        private const int LOG_FREQUENCY = 100;
        #endregion

        #region Fields
        /// <summary>
        /// Handles seen across calls, so a surface reached twice is added to only one layer list
        /// until Cleanup clears the set.
        /// </summary>
        private readonly HashSet<string> _processedSurfaceHandles = new HashSet<string>();
        #endregion

        #region Public Methods
        /// <summary>
        /// Processes a surface object and adds it to the provided collection if it meets criteria
        /// </summary>
        public void ProcessSurface(DBObject surfaceObject, Dictionary<string, List<GeometryWrapperBase>> surfaces, string jsonLayerName = null)
        {
            // Only TIN surfaces are collected; any other object, including null, is skipped.
            if (!(surfaceObject is Autodesk.Civil.DatabaseServices.TinSurface surface))
                return;

            var surfaceHandle = surface.Handle.ToString();
            if (_processedSurfaceHandles.Contains(surfaceHandle))
                return;

            // The handle is recorded before the wrapper checks, so a surface that fails them is
            // not tried again on a later call.
            _processedSurfaceHandles.Add(surfaceHandle);

            var wrapper = new SurfaceWrapper(surface);
            if (wrapper == null || wrapper.ObjectId.IsNull || wrapper.ObjectId.IsErased || !wrapper.ObjectId.IsValid)
                return;

            // Prioritize jsonLayerName over surface.Name to align with our JSON structure
            string layerName = jsonLayerName ?? surface.Name;

            // The first surface for a layer creates that layer's list; later ones add to it.
            if (!surfaces.TryGetValue(layerName, out var layerSurfaces))
            {
                layerSurfaces = new List<GeometryWrapperBase>();
                surfaces[layerName] = layerSurfaces;
            }

            layerSurfaces.Add(wrapper);
        }


        #region For Export to JSON Methods

        /// <summary>
        /// Gets all surface layer names in the current document
        /// </summary>
        /// <remarks>
        /// This method iterates through all surfaces in the active Civil 3D document and collects
        /// unique layer names.
        ///
        /// Performance considerations:
        /// - Uses HashSet to automatically handle duplicate layer names
        /// - Processes surfaces in batches
        /// </remarks>
        /// <returns>List of unique surface layer names</returns>
        public static List<MVVM.Models.LayerModel> GetAllSurfacesLayerNames()
        {
            var surfaceLayers = new HashSet<MVVM.Models.LayerModel>();
            // This needs an open top transaction; with none, the GetObject call below throws on a
            // null reference.
            var tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            var surfaceIds = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetSurfaceIds();

            StringBuilder logBuffer = new StringBuilder();
            int processedCount = 0;

            // Convert ObjectIdCollection to a list for easier batch processing
            List<Autodesk.AutoCAD.DatabaseServices.ObjectId> surfaceIdsList =
                new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>(surfaceIds.Count);
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in surfaceIds)
            {
                surfaceIdsList.Add(id);
            }

            // Process surfaces in batches
            for (int batchStart = 0; batchStart < surfaceIdsList.Count; batchStart += BATCH_SIZE)
            {
                // The last slice may be shorter, e.g. 120 ids give slices of 50, 50 and 20.
                int batchSize = Math.Min(BATCH_SIZE, surfaceIdsList.Count - batchStart);
                var batch = surfaceIdsList.GetRange(batchStart, batchSize);

                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId surfaceId in batch)
                {
                    // Counts every id read, including ones that are not TIN surfaces, so progress
                    // lines follow ids rather than kept surfaces.
                    processedCount++;
                    var surface = tr.GetObject(surfaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.TinSurface;
                    if (surface == null) continue;

                    // Only add if the surface has a valid layer
                    if (!string.IsNullOrEmpty(surface.Layer))
                    {
                        // Duplicates are dropped only as far as LayerModel equality allows; two
                        // surfaces on one layer with different names may both stay.
                        surfaceLayers.Add(new MVVM.Models.LayerModel(
                            surface.Layer,
                            surface.Name));
                    }

                    // Batch logging - log every LOG_FREQUENCY surfaces
                    if (processedCount % LOG_FREQUENCY == 0)
                    {
                        // The buffer flushes the previous progress line only when the next one is
                        // due, so the last line waits for the final flush below.
                        if (logBuffer.Length > 0)
                        {
                            GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                            logBuffer.Clear();
                        }
                        logBuffer.AppendLine($"Processed {processedCount} surfaces");
                    }
                }
            }

            // Log any remaining buffered messages
            if (logBuffer.Length > 0)
            {
                GradingFeatureLinesLogger.Debug(logBuffer.ToString());
            }

            // The order of the returned list follows the hash set and is not guaranteed.
            return new List<MVVM.Models.LayerModel>(surfaceLayers);
        }

        /// <summary>
        /// Performs cleanup operations and resets internal state
        /// </summary>
        public void Cleanup()
        {
            _processedSurfaceHandles.Clear();
        }

        #endregion
        #endregion
    }

}
